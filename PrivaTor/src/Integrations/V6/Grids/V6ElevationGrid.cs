/*
 * Shows V6 elevations in a multi-select list with a left-aligned description column and a centred
 * quantity column 100 wide.
 */
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor.Integrations.V6.Grids;

public class V6ElevationGrid : DynamicItemsListGrid<V6Elevation>
{
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        // Clear runs after the base setup, so MultiSelect is set on top of whatever Clear leaves.
        base.DoReconfigure(options);
        options.Clear();
        options.MultiSelect = true;
    }

    public override DynamicGridColumns GenerateColumns()
    {
        return new DynamicGridColumns<V6Elevation>()
            .AddFluent(x => x.Description, 0, "Description", alignment: Alignment.Left)
            .AddFluent(x => x.Quantity, 100, "Qty", alignment: Alignment.Center);
    }
}
