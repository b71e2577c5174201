/*
 * Shows the discounts of one SupplierDiscountGroup. Assigning Group stores it and reloads the
 * grid, and every reload filters discounts by that group's ID. With no group, the reload filters
 * on CoreUtils.FullGuid instead, so the grid is still limited by group ID rather than listing
 * every discount. Creation is allowed only once a group is set, and new discounts copy it. The
 * group link gets no editor, and the Value editor is captioned with the group's Type.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using System.Threading;

namespace PrivaTor;

public class SupplierDiscountGrid: DynamicDataGrid<SupplierDiscount>
{
    private SupplierDiscountGroup _group;
    public SupplierDiscountGroup Group
    {
        get => _group;
        set
        {
            _group = value;
            // Every assignment triggers a reload, even when the same group is set again.
            Refresh(true, false);
        }
    }
    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.SelectColumns = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var columns = new DynamicGridColumns();
        columns.Add<SupplierDiscount>(x => x.Job.JobNumber, width: 150);
        columns.Add<SupplierDiscount>(x => x.Job.Name, width: 0);
        columns.Add<SupplierDiscount>(x => x.Group.Type, width: 70, caption: "Type", alignment: Alignment.MiddleCenter);
        // F2 shows two decimals, so a value of 12.5 displays as 12.50.
        columns.Add<SupplierDiscount>(x => x.Value, width: 100, caption: "Value", format: "F2",
            alignment: Alignment.MiddleCenter);
        return columns;
    }

    protected override void Reload(Filters<SupplierDiscount> criteria, Columns<SupplierDiscount> columns,
        ref SortOrder<SupplierDiscount> sort, CancellationToken token, Action<CoreTable, Exception> action)
    {
        criteria.Add(FilterBuilder.IsEqualTo(Filter<SupplierDiscount>.Where(x => x.Group.ID), Group?.ID ?? CoreUtils.FullGuid));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override bool CanCreateItems()
    {
        // Prevents new discounts until a group is assigned.
        return base.CanCreateItems() && Group != null;
    }

    public override SupplierDiscount CreateItem()
    {
        var item = base.CreateItem();
        // The empty group fallback applies only if CreateItem is called while no group is set.
        item.Group.CopyFrom(Group ?? new SupplierDiscountGroup());
        return item;
    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        // The group link is compared by its full property name and given no editor.
        if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<SupplierDiscount, Guid>(x => x.Group.ID)))
            return new NullEditor();

        var baseEditor = base.GetEditor(item, column);
        if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<SupplierDiscount, double>(x => x.Value)) &&
            baseEditor != null)
        {
            if (item is SupplierDiscount discount)
            {
                // Labels the Value editor with the discount's group Type, so the entry is
                // captioned by what kind of discount it is.
                baseEditor.Caption = $"{discount.Group.Type}";
            }
        }

        return baseEditor;
    }
    
}
