/*
 * Lists the designs (Setout) of the master job, newest number first, filtered by job ID, or None
 * without a saved job. Import opens the design import window and refreshes the data when the
 * window returns true. Creation requires a master with a non-empty ID, and new items are linked to
 * that job.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

internal class JobDesignGrid : DynamicDataGrid<Setout>, IMasterDetailControl<Job, Setout>, IMasterDetailControl<Job>
{
    public Job? Master { get; set; }

    /// <summary>
    /// Yields None both for a null master and for a master whose ID is empty.
    /// </summary>
    public Filter<Setout> MasterDetailFilter =>
        (Master?.ID ?? Guid.Empty) != Guid.Empty ? Filter<Setout>.Where(x => x.Job.ID).IsEqualTo(Master!.ID) : new Filter<Setout>().None();


    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.RecordCount = true;
        options.SelectColumns = true;
        options.FilterRows = true;
        options.ImportData = true;
    }

    protected override void DoImport()
    {
        var window = new Panels.Jobs.JobDesignImportWindow();
        if (window.ShowDialog() == true)
            Refresh(false, true);
    }

    protected override void Reload(Filters<Setout> criteria, Columns<Setout> columns, ref SortOrder<Setout> sort,
        System.Threading.CancellationToken token, Action<CoreTable, Exception?> action)
    {
        criteria.Add(MasterDetailFilter);
        // The sort is replaced rather than extended, so every load is ordered by Number
        // descending, whatever sort was passed in.
        sort = new SortOrder<Setout>(x => x.Number, SortDirection.Descending);
        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override bool CanCreateItems()
    {
        return base.CanCreateItems() && (Master?.ID ?? Guid.Empty) != Guid.Empty;
    }

    public override Setout CreateItem()
    {
        var result = base.CreateItem();
        // With no master the link ID is empty; CanCreateItems normally blocks that case first.
        result.Job.ID = Master?.ID ?? Guid.Empty;
        result.Job.Synchronise(Master);
        return result;
    }
}
