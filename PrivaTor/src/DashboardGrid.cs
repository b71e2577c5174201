/*
 * Lists and edits dashboards for one Section. Loading filters by that section, new items are
 * stamped with it and its editor column is disabled, so records stay within the grid's section. A
 * leading warning icon marks visible dashboards with no roles. Before saving, the role count is
 * recomputed and the user is asked to confirm if it is zero. Editing a row opens the dashboard
 * designer and reloads the grid after a saved design.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;

using Selnoto.Classes;

using ObmeLor.Clients;


namespace PrivaTor;

public partial class DashboardGrid: DynamicDataGrid<Dashboard>
{
    public string Section { get; set; } = "";
    
    private readonly Column<Dashboard> SectionColumn = new(x => x.Section);
    
    private readonly ImageSource _warning = Lucide.circle_alert;

    public DashboardGrid()
    {
        // Layout, RolesCount and Visible are hidden from view, but the role warning columns still
        // read RolesCount and Visible from each row.
        HiddenColumns.Add(x => x.Layout);
        HiddenColumns.Add(x => x.RolesCount);
        HiddenColumns.Add(x => x.Visible);
        
        ActionColumns.Add(new DynamicImageColumn(Roles_Image)
        {
            ToolTip = Roles_ToolTip,
            Position = DynamicActionColumnPosition.Left
        });
        ActionColumns.Add(new DynamicImageColumn(Lucide.pencil, Edit_Click));
    }

    private ImageSource? Roles_Image(CoreRow? row)
    {
        // The warning shows only for a row that is visible and has zero roles: RolesCount 2 gives
        // no icon, and neither does a hidden dashboard with 0 roles.
        if (row == null || row.Get((Dashboard x)=> x.RolesCount) != 0 || !row.Get((Dashboard x)=> x.Visible))
            return null;
        return _warning;
    }    
    private FrameworkElement? Roles_ToolTip(DynamicActionColumn column, CoreRow? row)
    {
        // Uses the same test as Roles_Image so the tooltip appears exactly where the icon does.
        if (row == null || row.Get((Dashboard x) => x.RolesCount) != 0 || !row.Get((Dashboard x) => x.Visible))
            return null;
        return column.TextToolTip("No roles set up for dashboard. Dashboard will not be visible.");
    }
    
    protected override void DoDoubleClick(object sender, DynamicGridCellClickEventArgs args)
    {
        EditDashboard(args.Row);
    }

    /// <summary>Opens the dashboard's designer; a saved design reloads the grid.</summary>
    private void EditDashboard(CoreRow? row)
    {
        if (row is null)
            return;
        // The full record is queried by ID rather than built from the row's column values.
        var dashboard = Client.Query(Filter<Dashboard>.Where(x => x.ID).IsEqualTo(row.Get<Dashboard, Guid>(x => x.ID)))
            .ToObjects<Dashboard>().FirstOrDefault();
        if (dashboard is not null && UtilityDashboardPanel.Design(dashboard, x => Client.Save(x, "Dashboard updated by user.")))
            Refresh(false, true);
    }

    private bool Edit_Click(CoreRow row)
    {
        // The pencil column takes the same designer path as a double-click.
        EditDashboard(row);
        return false;
    }

    public override Dashboard CreateItem()
    {
        var item = base.CreateItem();
        item.Section = Section;
        return item;
    }

    protected override BaseEditor CustomiseEditor(DynamicGridColumn column, BaseEditor editor)
    {
        if (SectionColumn.IsEqualTo(column.ColumnName))
            editor.Editable = EditableUtils.Combine(editor.Editable, Editable.Disabled);
        return base.CustomiseEditor(column, editor);
    }

    protected override void DoValidate(Dashboard[] items, List<string> errors)
    {
        base.DoValidate(items, errors);
        
        // One error is added however many items have a blank name.
        if (items.Any(x => x.Name.IsNullOrWhiteSpace()))
            errors.Add("[Name] must not be blank.");		
    }

    protected override void DoBeforeSave(IDynamicEditorForm editor, Dashboard[] items, CancelEventArgs cancel)
    {
        // The role count comes from the many-to-many roles page when the editor has one that is
        // editable; otherwise RolesCount keeps its current value.
        var manyGrid = editor.Pages?.OfType<DynamicManyToManyGrid<DashboardRole, Dashboard>>().FirstOrDefault();
        if (manyGrid != null && !manyGrid.ReadOnly)
        {
            if (manyGrid.Ready)
                items[0].RolesCount = manyGrid.Data.Rows.Count;
            else
                items[0].RolesCount = items[0].ID == Guid.Empty ? 0 : Client.Query<DashboardRole>(FilterBuilder.IsEqualTo(Filter<DashboardRole>.Where(x => x.Dashboard.ID), items[0].ID), Columns.None<DashboardRole>().Add(x => x.ID)).Rows.Count;
            if (items[0].RolesCount == 0)
                if (!MessageWindow.ShowOKCancel("Please note that you have not set up any roles for this dashboard, so it will not be visible.","No roles"))
                {
                    // Cancelling returns before the base save logic runs, so nothing further
                    // happens on cancel.
                    cancel.Cancel = true;
                    return;
                }
        }

        base.DoBeforeSave(editor, items, cancel);
        
    }
    
    protected override void Reload(Filters<Dashboard> criteria, Columns<Dashboard> columns, ref SortOrder<Dashboard>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        // The section filter is added to the caller's criteria, so every reload is limited to this
        // grid's section.
        criteria.Add(FilterBuilder.IsEqualTo(Filter<Dashboard>.Where(x => x.Section), Section));
        base.Reload(criteria, columns, ref sort, token, action);
    }
}
