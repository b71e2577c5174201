/*
 * Shows V6 variations in a multi-select list by ID and description. A sell price column appears by
 * default because ShowPrices starts as true.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Integrations.V6.Grids;

public class V6VariationGrid : DynamicItemsListGrid<V6Variation>
{
    public bool ShowPrices { get; set; } = true;

    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.MultiSelect = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        var result = new DynamicGridColumns<V6Variation>()
            .AddFluent(x => x.ID, 100, "Variation", alignment: Alignment.Center)
            .AddFluent(x => x.Description, 0, "Description", alignment: Alignment.Left);
        // No format string is passed here, unlike the project grid, and the flag is read only when
        // columns are generated.
        if (ShowPrices)
        {
            result.AddFluent(x => x.SellPrice, 100, "Ex Tax", alignment: Alignment.Center);
        }
        return result;
    }
}
