/*
 * Fills in the job link on requisition items that have none by copying the job of the requisition
 * each item belongs to. All requisitions are first loaded into a map from requisition ID to job
 * ID, and only items whose JobLink.ID is empty are fetched. The job ID is written both to
 * JobLink.ID and to the "Job.ID" property before all fetched items are saved.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared;

public class Update_7_40 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(7,40);

    public override bool Update()
    {
        UpdateRequitionItemJobLinks();
        return true;
    }

    private void UpdateRequitionItemJobLinks()
    {
        // Keyed by requisition ID, giving each requisition's job ID for the item lookups below.
        var requistions = DbFactory.NewProvider(Logger.Main)
            .Query<Requisition>(null, 
                Columns.None<Requisition>()
                    .Add(x => x.ID)
                    .Add(x => x.JobLink.ID)
                ).ToObjects<Requisition>().ToDictionary(
                    x => x.ID, 
                    x => x.JobLink.ID);
        
        var filter = Filter<RequisitionItem>.Where(x => x.JobLink.ID).IsEqualTo(Guid.Empty);
        var columns = Columns.None<RequisitionItem>()
            .Add(x => x.ID)
            .Add(x => x.RequisitionLink.ID)
            .Add(x => x.RequisitionLink.Filled)
            .Add(x => x.RequisitionLink.Archived)
            .Add(x => x.JobLink.ID)
            .Add("Job.ID");
        var items = DbFactory.NewProvider(Logger.Main).Query(typeof(RequisitionItem), filter, columns).Rows.Select(r => r.ToObject<RequisitionItem>()).ToArray();
        foreach (var item in items)
        {
            // If the requisition is not in the map, jobID stays at Guid.Empty and the item is left
            // without a job.
            requistions.TryGetValue(item.RequisitionLink.ID, out var jobID);
            item.JobLink.ID = jobID;
            
            // The "Job.ID" column is set by name through reflection, with the same job ID as
            // JobLink.
            CoreUtils.SetPropertyValue(item, "Job.ID", jobID);
        }
        
        // Every fetched item is saved, including those whose job ID stayed empty.
        DbFactory.NewProvider(Logger.Main).Save(items);
        Logger.Send(LogType.Information, "", $"{items.Length} requisition items processed");
    }
}
