/*
 * A one-to-many grid that edits the template items of an EmployeeRoster. It shares columns,
 * editors and new-item setup with the employee roster grid through the same helper. Unlike that
 * grid, it leaves data export turned on.
 */
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor;

public class EmployeeRosterTemplateItemGrid : DynamicOneToManyGrid<EmployeeRoster, EmployeeRosterTemplateItem>
{
    private EmployeeRosterItemGridImplementation<Employee, EmployeeRosterTemplateItem> Implementation;
    public EmployeeRosterTemplateItemGrid()
    {
        Implementation = new EmployeeRosterItemGridImplementation<Employee, EmployeeRosterTemplateItem>(this, () => Items);
        Implementation.Init();
    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        return Implementation.GetEditor(item, column) ?? base.GetEditor(item, column);
    }
    protected override DynamicGridColumns LoadColumns()
    {
        return Implementation.LoadColumns();
    }

    public override EmployeeRosterTemplateItem CreateItem()
    {
        // The helper gets the base factory, so it can start from the default item and then adjust
        // it.
        return Implementation.CreateItem(base.CreateItem);
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.ExportData = true;
    }
}
