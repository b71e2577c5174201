/*
 * Two grids show the detail rows of one job scope: its activities and its assignments. Each reload
 * filters on the Scope property's ID and matches nothing when Scope is null or unsaved, so callers
 * must set Scope before refreshing. The activity grid also opens the master activity list and can
 * reset the scope's activities against the job activities on that list.
 */
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor;

public class JobScopeActivityGrid : DynamicDataGrid<JobScopeActivity>, IJobScopeGrid
{
    public JobScope? Scope { get; set; }
    
    protected override void Init()
    {
        base.Init();
        // Registers Activity.ID and Hours as hidden columns. ResetActivities reads both of them
        // from the grid's loaded data.
        HiddenColumns.Add(x => x.Activity.ID);
        HiddenColumns.Add(x => x.Hours);
        
        AddButton("Reset", null, ResetActivities, DynamicGridButtonPosition.Left);
        // The Manage button is offered only to users allowed to view activities.
        if(Security.CanView<Activity>())
            AddButton("Manage", null, ManageActivities, DynamicGridButtonPosition.Left);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.SelectColumns = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns<JobScopeActivity>();
        columns.Add(x => x.Activity.Code, 120, "Code", "", Alignment.MiddleLeft);
        columns.Add(x => x.Activity.Description, 0, "Description", "", Alignment.MiddleLeft);
        // Hours is formatted as hh:mm, and the money columns show two decimals.
        columns.Add(x => x.Hours, 70, "Hours", "hh:mm", Alignment.MiddleCenter);
        columns.Add(x => x.Rate, 70, "Rate", "F2", Alignment.MiddleCenter);
        columns.Add(x => x.Cost, 70, "Cost", "F2", Alignment.MiddleCenter);
        columns.Add(x => x.Markup, 70, "M/Up", "F2", Alignment.MiddleCenter);
        columns.Add(x => x.Sell, 70, "Sell", "F2", Alignment.MiddleCenter);
        return columns;
    }

    protected override void Reload(Filters<JobScopeActivity> criteria, Columns<JobScopeActivity> columns, ref SortOrder<JobScopeActivity> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // A null or unsaved scope loads no rows rather than every scope's activities.
        if (Scope == null || Scope.ID == Guid.Empty)
            criteria.Add(Filter.None<JobScopeActivity>());
        else
            criteria.Add(FilterBuilder.IsEqualTo<JobScopeActivity, Guid>(Filter<JobScopeActivity>.Where(x => x.Scope.ID), Scope.ID));
        
        base.Reload(criteria, columns, ref sort, token, action);
    }

    /// <summary>
    /// Creating a row needs only a Scope object, while ResetActivities also requires a saved ID.
    /// </summary>
    protected override bool CanCreateItems() => base.CanCreateItems() && Scope != null;
    
    public override JobScopeActivity CreateItem()
    {
        var activity = base.CreateItem();
        // Copies the scope's fields into the new row's Scope link. A blank JobScope is used when
        // none is set.
        activity.Scope.Synchronise(Scope ?? new JobScope());
        return activity;
    }

    private bool ManageActivities(System.Windows.Controls.Button button, CoreRow[] rows)
    {
        // Opens the master list modally and returns true, the same value ResetActivities returns
        // when something changed.
        var masterList = new MasterList(typeof(Activity));
        masterList.ShowDialog();
        return true;
    }
    
    /// <summary>
    /// Adds every master job activity missing from this scope, then deletes activities no longer on
    /// the master list that have no hours booked. Returns true only if something changed, so the
    /// grid reloads. Does nothing without a saved Scope, since Reset is available regardless.
    /// </summary>
    private bool ResetActivities(System.Windows.Controls.Button button, CoreRow[] rows)
    {
        if (Scope == null || Scope.ID == Guid.Empty)
            return false;
        // These are the activity IDs already in the grid, compared against the master rows below.
        var current = ExtractValues(x => x.Activity.ID).ToArray();
        // Only activities flagged as job activities count as masters. Each one becomes an unsaved
        // row that carries this scope's job and ID.
        var masters = Client.Query<Activity>(
                FilterBuilder.IsEqualTo<Activity, bool>(Filter<Activity>.Where(x => x.IsJobActity), true),
                Columns.None<Activity>().Add(x => x.ID)).Rows.Select(row =>
            {
                var output = new JobScopeActivity();
                output.Job.ID = Scope!.Job.ID;
                output.Scope.ID = Scope!.ID;
                output.Activity.ID = row.Get<Activity, Guid>(x => x.ID, true);
                return output;
            }
        ).ToArray();

        // Example: with current IDs {A,B} and masters {B,C}, only C is inserted.
        var insert = masters.Where(a => current.All(x => x != a.Activity.ID)).ToList();

        if (insert.Any())
            Client.Save(insert, "Updated from Master Activity List");
        
        // Continuing the example, A is deleted only if its Hours is zero. The check uses Data as
        // it was loaded before the insert.
        var delete = Data.ToObjects<JobScopeActivity>()
            .Where(x => x.Hours == TimeSpan.Zero)
            .Where(x => masters.All(m => m.Activity.ID != x.Activity.ID))
            .ToArray();

        if (delete.Any())
            Client.Delete(delete, "Deleted from Master Activity List");
        
        return insert.Any() || delete.Any();
    }
}

public class JobScopeAssignmentGrid : DynamicDataGrid<Assignment>, IJobScopeGrid
{
    public JobScope? Scope { get; set; }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Assignments cannot be added from this grid.
        options.AddRows = false;
    }
    
    protected override void Reload(Filters<Assignment> criteria, Columns<Assignment> columns, ref SortOrder<Assignment> sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        if (Scope == null || Scope.ID == Guid.Empty)
            criteria.Add(Filter.None<Assignment>());
        else
            criteria.Add(FilterBuilder.IsEqualTo<Assignment, Guid>(Filter<Assignment>.Where(x => x.JobScope.ID), Scope.ID));
        
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
