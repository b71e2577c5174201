/*
 * Lists assignments whose Processed date is set, and lets a user clear that date. Reload limits
 * rows to Processed not equal to DateTime.MinValue, so marking an item un-processed saves MinValue
 * and drops it from this grid. Notify then raises the shared assignment change event, so every
 * dashboard that subscribed in its Setup reloads.
 */
using System;
using Selnoto.Classes;

using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Core;
using System.Threading;
using System.ComponentModel;
using PrivaTor.WidgetGroups;
using ObmeLor.Configuration;
using System.Windows.Media;
using PRS.Shared;
using System.Windows;

namespace PrivaTor.Dashboards;

public class ProcessedAssignmentDashboard
    : DynamicDataGrid<Assignment>,
      IDashboardWidget<Maintanence, ProcessedAssignmentDashboardProperties>,
      ICorePanel
{
    public ProcessedAssignmentDashboardProperties Properties { get; set; }

    public event LoadSettings<ProcessedAssignmentDashboardProperties> LoadSettings;
    public event SaveSettings<ProcessedAssignmentDashboardProperties> SaveSettings;

    public void Setup()
    {
        ActionColumns.Add(new DynamicMenuColumn(CreateMenu, GetStatus));
        ColumnsTag = GetType().Name;

        // SUBSCRIBE CENTRALLY
        AssignmentDashboardsNotifier.OnAssignmentChanged += () =>
        {
            // Runs whenever any assignment dashboard calls Notify, including this one after its
            // own menu action.
            Refresh();
        };

        Refresh(true, false);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.SelectColumns = true;
        options.FilterRows = true;
    }

    private DynamicMenuStatus GetStatus(CoreRow row)
    {
        return DynamicMenuStatus.Enabled;
    }

    private void CreateMenu(DynamicMenuColumn menu, CoreRow row)
    {
        ImageSource icon = Lucide.ban;

        menu.AddItem("Mark as Un-Processed", icon,
            (r) =>
            {
                var item = r.ToObject<Assignment>();
                // MinValue is the value this grid's filter treats as not processed, so once saved,
                // the next reload no longer returns this row.
                item.Processed = DateTime.MinValue;
                SaveItem(item);
                AssignmentDashboardsNotifier.Notify();
                
                Refresh();
            });
    }

    public void Shutdown(CancelEventArgs cancel) { }

    public void Refresh()
    {
        Refresh(false, true);
    }

    protected override void Reload(
        Filters<Assignment> criteria,
        Columns<Assignment> columns,
        ref SortOrder<Assignment> sort,
        CancellationToken token,
        Action<CoreTable, Exception> action)
    {
        // Appended to the incoming criteria before the base load, so it narrows any criteria
        // already present rather than replacing them.
        criteria.Add(
            Filter<Assignment>.Where(x => x.Processed)
                              .IsNotEqualTo(DateTime.MinValue));

        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns<Assignment> columns = new() {
            x => x.Title,
            x => x.Description,
            x => x.Completed,
            x => x.Processed,
            x => x.CreatedBy,
        };
        return columns;
    }
}
