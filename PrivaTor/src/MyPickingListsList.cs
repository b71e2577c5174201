/*
 * Grid of the current employee's picking lists that have not been archived. New lists are
 * pre-filled with the employee as requester and a default title. Saving is blocked while any list
 * lacks a destination.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivaTor;

public class MyPickingListsList : DynamicDataGrid<PickingList>
{
    public MyPickingListsList()
    {
        ColumnsTag = "MyPickingListsList";
        // Request and destination description are hidden by default; the destination still has a
        // column defined below.
        HiddenColumns.Add(x => x.Request);
        HiddenColumns.Add(x => x.Destination.Description);
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns();
        
        result.Add<PickingList>(x => x.Number, 50, "P/L #", "", Alignment.MiddleCenter);
        result.Add<PickingList>(x => x.Title, 0, "Subject", "", Alignment.MiddleLeft);
        result.Add<PickingList>(x => x.Created, 80, "Created", "dd MMM yy", Alignment.MiddleCenter);
        result.Add<PickingList>(x => x.Destination.Description, 100, "Detination", "", Alignment.MiddleCenter);
        
        return result;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clears whatever the base set, then enables only adding, editing, and deleting.
        options.Clear();
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }

    protected override void Reload(Filters<PickingList> criteria, Columns<PickingList> columns, ref SortOrder<PickingList> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
    {
        // Added to the caller's filters, so every reload is limited to lists requested by the
        // current employee with Archived still DateTime.MinValue.
        criteria.Add(Filter<PickingList>.Where(x => x.RequestedBy.ID).IsEqualTo(App.EmployeeID)
            .And(x => x.Archived).IsEqualTo(DateTime.MinValue));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public override PickingList CreateItem()
    {
        var item = base.CreateItem();
        item.RequestedBy.ID = App.EmployeeID;
        item.Title = $"Materials for {App.EmployeeName}";
        return item;
    }

    protected override void DoValidate(PickingList[] items, List<string> errors)
    {
        base.DoValidate(items, errors);

        // A single error is added no matter how many items lack a destination.
        if (items.Any(x => x.Destination.ID == Guid.Empty))
        {
            errors.Add("Please select a destination");
        }
    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        // Fields on the Fulfilment page get a NullEditor in place of their normal editor.
        if (column.Editor.Page == "Fulfilment")
        {
            return new NullEditor();
        }
        return base.GetEditor(item, column);
    }

    public override DynamicEditorPages LoadEditorPages(PickingList item)
    {
        // Returns an empty page set, so no extra editor pages are added.
        return new DynamicEditorPages();
    }
}
