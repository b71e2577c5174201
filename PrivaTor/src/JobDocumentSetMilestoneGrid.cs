/*
 * Milestone grid for a job document set, configured to allow row editing.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor;

public class JobDocumentSetMilestoneGrid : DynamicOneToManyGrid<JobDocumentSet, JobDocumentSetMileStone>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clearing after the base call discards the options it set, so only EditRows is then
        // applied.
        options.Clear();
        options.EditRows = true;
    }
}
