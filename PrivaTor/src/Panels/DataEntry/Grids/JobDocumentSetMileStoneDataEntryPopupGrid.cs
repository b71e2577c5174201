/*
 * Shows job document set milestones in a popup grid with the data entry column tag, listing job
 * number, set code, description, revision and status. Every reload adds a filter to the caller's
 * criteria, so only milestones that some document set holds as its current milestone are fetched.
 */
using System;
using System.Linq;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Panels.DataEntry.Grids;

public class JobDocumentSetMileStoneDataEntryPopupGrid : DynamicDataGrid<JobDocumentSetMileStone>, ISpecificGrid
{
    
    public JobDocumentSetMileStoneDataEntryPopupGrid() : base()
    {
        ColumnsTag = "DataEntryPopup";
    }
    
    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<JobDocumentSetMileStone>();
        
        // These columns read through the DocumentSet and Job links, so each row's job number and
        // set details come from the linked records, not from the milestone itself.
        columns.Add(x => x.DocumentSet.Job.JobNumber, 70, "Job No.", "", Alignment.MiddleCenter);
        columns.Add(x => x.DocumentSet.Code, 120, "Document Set", "", Alignment.MiddleCenter);
        columns.Add(x => x.DocumentSet.Description, 0, "Description", "", Alignment.MiddleLeft);
        columns.Add(x => x.Revision, 70, "Revision", "", Alignment.MiddleCenter);
        columns.Add(x => x.Status, 80, "Status", "", Alignment.MiddleCenter);

        return columns;
    }



    protected override void Reload(Filters<JobDocumentSetMileStone> criteria, Columns<JobDocumentSetMileStone> columns,
        ref SortOrder<JobDocumentSetMileStone> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Add a Where filter for just DocumentSets which include this JobDocumentSetMilestone as a Current MileStone
        criteria.Add(FilterBuilder.InQuery<JobDocumentSetMileStone, Guid, JobDocumentSet>(
            Filter<JobDocumentSetMileStone>.Where(x => x.ID),
            Filter.All<JobDocumentSet>(),
            x => x.CurrentMileStone.ID));

        // The restriction is added to the passed criteria before the base reload, so it goes along
        // with whatever filters the caller already supplied.
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
