/*
 * Shows, adds, edits and deletes the picking list items of one requisition, identified by
 * RequisitionID, which the caller sets before the grid loads or creates rows. Reload limits every
 * query to that ID and CreateItem attaches new rows to it, so both rely on the same value.
 * GetEditor turns off inline editing for a fixed set of columns, so only the remaining fields can
 * be changed in the grid.
 */
using System;
using System.Linq.Expressions;
using System.Threading;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class MyPickingListItems : DynamicDataGrid<PickingListItem>
{
    public Guid RequisitionID { get; set; }
    
    public MyPickingListItems() : base() {
        ColumnsTag = "MyPickingListItems";
    }
    
    public override DynamicGridColumns GenerateColumns()
    {
        DynamicGridColumns Columns = new();

        Columns.Add<PickingListItem>(x => x.Product.ID, 80, "Product", "", Alignment.Centre);
        Columns.Add<PickingListItem>(x => x.Description, 0, "Items Required", "", Alignment.Centre);
        Columns.Add<PickingListItem>(x => x.Dimensions.UnitSize, 80, "Size", "", Alignment.Centre);
        Columns.Add<PickingListItem>(x => x.Style.ID, 80, "Style", "", Alignment.Centre);
        Columns.Add<PickingListItem>(x => x.Quantity, 50, "Qty", "F2", Alignment.Right);

        return Columns;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clear runs after the base configuration, so every option the base turned on is dropped
        // and only add, edit and delete are left enabled.
        options.Clear();
        options.AddRows = true;
        options.EditRows = true;
        options.DeleteRows = true;
    }

    protected override void Reload(Filters<PickingListItem> criteria, Columns<PickingListItem> columns, ref SortOrder<PickingListItem> sort,
        CancellationToken token, Action<CoreTable, Exception> action)
    {
        // The requisition filter is added to the caller's criteria before the base query runs. If
        // RequisitionID is left at Guid.Empty, only items whose picking list ID is empty match.
        criteria.Add(
            Filter<PickingListItem>.Where(x => x.PickingList.ID).IsEqualTo(RequisitionID)
        );

        base.Reload(criteria, columns, ref sort, token, action);

    }

    public override PickingListItem CreateItem()
    {
        var ret = base.CreateItem();

        ret.PickingList.ID = RequisitionID;
        // New rows start at one unit and are attached to the current requisition, so they show up
        // after the next reload.
        ret.Quantity = 1;

        return ret;

    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, double>(x => x.ActualQuantity, "."))
            return new NullEditor();

        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, Guid>(x => x.Location.ID, "."))
            return new NullEditor();

        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, bool>(x => x.Done, "."))
            return new NullEditor();

        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, Guid>(x => x.JobRequisitionItem.ID, "."))
            return new NullEditor();

        // This is a prefix match ending in a dot, so every sub-column of Charge gets a NullEditor.
        // A column whose name only begins with the same letters, without the dot, does not.
        if (column.ColumnName.StartsWith(CoreUtils.GetFullPropertyName<PickingListItem, ActualCharge>(x => x.Charge, ".") + "."))
            return new NullEditor();

        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, Guid>(x => x.JobScope.ID, "."))
            return new NullEditor();
        
        if (column.ColumnName == CoreUtils.GetFullPropertyName<PickingListItem, Guid>(x => x.Image.ID, "."))
            return new NullEditor();

        return base.GetEditor( item, column );
    }
}
