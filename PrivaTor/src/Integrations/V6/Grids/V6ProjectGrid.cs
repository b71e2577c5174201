/*
 * Lists V6 projects by number and title in a filterable grid. A two-decimal sell price column is
 * added only when ShowPrices is set.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Integrations.V6.Grids;

public class V6ProjectGrid : DynamicItemsListGrid<V6Project>
{
    public bool ShowPrices { get; set; } = false;

    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns<V6Project>()
            .AddFluent(x => x.Number, 60, "No.", alignment: Alignment.Center)
            .AddFluent(x => x.Title, 0, "Title", alignment: Alignment.Left);
        // ShowPrices is read only here, so set it before columns are generated; "F2" shows 1234.5
        // as 1234.50.
        if (ShowPrices)
        {
            result.AddFluent(x => x.SellPrice, 100, "Ex Tax", "F2", Alignment.Center);
        }
        return result;
    }

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        // Row filtering is turned on and database filters are hidden after Clear has reset the
        // options.
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
    }
}
