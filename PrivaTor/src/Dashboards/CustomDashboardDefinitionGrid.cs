/*
 * Keeps a grid of custom dashboard definitions where rows can be added, edited and deleted. New
 * rows get a fresh ID and a default name and group. Editing opens one definition's layout in a
 * dashboard editor dialog. When the dialog is accepted, the edited layout is serialized back into
 * the item's Layout text, together with the name and group, and the item is saved through the
 * grid.
 */
using System;
using System.Windows;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Dashboard;
using ObmeLor.Wpf.Dashboard.Editor;

namespace PrivaTor.Dashboards;

public class CustomDashboardDefinitionGrid : DynamicItemsListGrid<CustomDashboardDefinition>
{
    
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clearing after the base call drops whatever options the base set, so add, edit and
        // delete are the only ones left on.
        options.Clear();
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }

    public override CustomDashboardDefinition CreateItem()
    {
        var dashboard = base.CreateItem();
        dashboard.Name = "New Dashboard";
        dashboard.Group = "Custom";
        // Each new definition gets its own random Guid, so new rows do not share an ID.
        dashboard.ID = Guid.NewGuid();
        return dashboard;
    }
    
    public override bool EditItems(CustomDashboardDefinition[] items, Func<Type, CoreTable>? PageDataHandler = null, bool PreloadPages = false)
    {
        // Editing works on a single definition; a multi-row selection shows a message and returns
        // false without changing anything.
        if (items.Length > 1)
        {
            MessageWindow.ShowMessage("Please select only one dashboard to edit.", "Error");
            return false;
        }


        var cutomDashboard = items[0];

        // A layout that deserializes to null (for example none stored yet) starts the editor from
        // an empty dashboard.
        var dashboard = DynamicDashboardUtils.Deserialize(cutomDashboard.Layout) ?? new DynamicDashboard();
        var editor = new DynamicDashboardEditor(dashboard);
        editor.DashboardName = cutomDashboard.Name;
        editor.DashboardGroup = cutomDashboard.Group;

        var editorWindow = new DynamicContentDialog(editor, true)
        {
            Title = "Edit dashboard",
            SizeToContent = SizeToContent.WidthAndHeight,
            CanSave = true
        };


        // ShowDialog returns a nullable bool; a null result is treated the same as cancel.
        var result = editorWindow.ShowDialog() ?? false;

        if (result)
        {
            // The item is only written to when the dialog was accepted, so a cancel leaves its
            // layout, name and group as they were.
            cutomDashboard.Layout = DynamicDashboardUtils.Serialize(editor.GetDashboard());
            cutomDashboard.Name = editor.DashboardName;
            cutomDashboard.Group = editor.DashboardGroup;
            this.SaveItem(cutomDashboard);
            return true;
        }

        return false;
    }
}
