/*
 * Picks a brush for a stock holding from the view model's movements, matched on the same six
 * fields as the adjustment label. Orange means nothing counted and light green means counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PRS.Avalonia.Modules;

public class StockHoldingShellColorConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Count == 2)
        {
            if (values.First() is StockHoldingShell _holding
                && values.Last() is WarehouseStockTakeHoldingsView view
                && view.DataContext is WarehouseStockTakeViewModel viewModel)
            {
                // Only the presence of a match decides the colour, so a holding that is short or
                // over still shows green.
                if (!viewModel.Movements.Any(m =>
                    m.LocationID == _holding.LocationID &&
                    m.ProductID == _holding.ProductID &&
                    m.StyleID == _holding.StyleID &&
                    m.JobID == _holding.JobID &&
                    m.DimensionsUnitID == _holding.DimensionsUnitID &&
                    m.DimensionsUnitSize == _holding.DimensionsUnitSize))
                {
                    return Brushes.Orange;
                }
                else
                {
                    return Brushes.LightGreen;
                }
            }
        }
        // Reached when the inputs are not a holding plus a view bound to the stock-take view
        // model.
        return Brushes.Silver;
    }

}
