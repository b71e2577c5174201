/*
 * Shows V6 quote items in a multi-select list with item number, customer reference and description
 * columns.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Integrations.V6.Grids;

public class V6QuoteItemGrid : DynamicItemsListGrid<V6QuoteItem>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        // Clear follows the base call, so MultiSelect is the one option this grid sets after it.
        options.Clear();
        options.MultiSelect = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        return new DynamicGridColumns<V6QuoteItem>()
            .AddFluent(x => x.ItemNumber, 60, "Item", alignment: Alignment.Center)
            .AddFluent(x => x.CustRef, 150, "Reference", alignment: Alignment.Left)
            .AddFluent(x => x.Description, 0, "Description", alignment: Alignment.Left);
    }
}
