/*
 * Shows the discount groups of a single supplier. Assigning Supplier stores it and reloads the
 * grid. Reload narrows each query to that supplier's ID, falling back to CoreUtils.FullGuid when
 * none is set. New items copy the current supplier into their Supplier link, and the supplier ID
 * column gets a NullEditor so it can't be edited.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class SupplierDiscountGroupGrid : DynamicDataGrid<SupplierDiscountGroup>, ISupplierGrid
{
    private Supplier _supplier;

    public Supplier Supplier
    {
        get { return _supplier; }
        set
        {
            _supplier = value;
            // Refreshes on every assignment, even when the same supplier is set again.
            Refresh(true);
        }
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.SelectColumns = true;
    }
    
    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns();
        result.Add<SupplierDiscountGroup>(x => x.Code, width: 150, alignment: Alignment.MiddleLeft);
        result.Add<SupplierDiscountGroup>(x => x.Description, alignment: Alignment.MiddleLeft);
        result.Add<SupplierDiscountGroup>(x => x.Type, width: 70, alignment: Alignment.MiddleCenter);
        return result;
    }

    protected override void Reload(Filters<SupplierDiscountGroup> criteria, Columns<SupplierDiscountGroup> columns, ref SortOrder<SupplierDiscountGroup> sort, System.Threading.CancellationToken token, System.Action<CoreTable, Exception> action)
    {
        // Added to the caller's criteria before the base reload runs, so any other filters still
        // apply as well.
        criteria.Add(Filter<SupplierDiscountGroup>.Where(x => x.Supplier.ID).IsEqualTo(Supplier?.ID ?? CoreUtils.FullGuid));
        base.Reload(criteria, columns, ref sort, token, action);
    }

    protected override bool CanCreateItems()
    {
        // Creation is blocked until a supplier has been assigned, so new groups are never left
        // without a supplier.
        return base.CanCreateItems() && Supplier is not null;
    }

    public override SupplierDiscountGroup CreateItem()
    {
        var result = base.CreateItem();
        // A blank Supplier is copied when none is set, which avoids passing null to CopyFrom.
        result.Supplier.CopyFrom(Supplier ?? new Supplier());
        return result;
    }

    protected override BaseEditor GetEditor(object item, DynamicGridColumn column)
    {
        // Compares against the full property-name string, so only the nested Supplier.ID column is
        // matched.
        if (column.ColumnName.Equals(CoreUtils.GetFullPropertyName<SupplierDiscountGroup, Guid>(x => x.Supplier.ID)))
        {
            return new NullEditor();
        }
        return base.GetEditor(item, column);
    }
}
