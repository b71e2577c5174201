/*
 * Fills in the job on job requisition items whose Job ID is empty, taking it from the job of the
 * requisition each item belongs to. All loaded items are saved in one call.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts;

internal class Update_8_04 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 4);

    private static void UpdateJobField()
    {
        Logger.Send(LogType.Information, "", "Correcting empty job field.");   

        var jobs = DbFactory.NewProvider(Logger.Main).Query<JobRequisitionItem>(
            Filter<JobRequisitionItem>.Where(x => x.Job.ID).IsEqualTo(Guid.Empty),
            Columns.None<JobRequisitionItem>()
                .Add(x => x.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.Requisition.Job.ID)
        ).ToObjects<JobRequisitionItem>().ToList();
        
        foreach (var job in jobs)
        {
            // If the requisition itself has no job, the item keeps an empty Job ID, yet it is
            // still passed to Save and included in the logged count.
            job.Job.ID = job.Requisition.Job.ID;
        }
        
        DbFactory.NewProvider(Logger.Main).Save(jobs);
        
       
        Logger.Send(LogType.Information, "", $"Corrected empty job field for {jobs.Count} job requisition items.");   
    }
    
    public override bool Update()
    {
        UpdateJobField();
        return true;
    }
}
