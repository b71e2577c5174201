/*
 * Turns a stock holding and the stock-take holdings view into a two-line status label. The view's
 * data context supplies the recorded movements, and those matching the holding on location,
 * product, style, job and dimension unit and size are summed into its counted adjustment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Data.Converters;
using Avalonia.Media;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class StockHoldingShellAdjustmentConverter : IMultiValueConverter
{
    public object Convert(IList<object> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Count == 2)
        {
            if (values.First() is StockHoldingShell _holding
                && values.Last() is WarehouseStockTakeHoldingsView view
                && view.DataContext is WarehouseStockTakeViewModel viewModel)
            {
                var counts = viewModel
                    .Movements.Where(m => 
                        m.LocationID == _holding.LocationID &&
                        m.ProductID == _holding.ProductID &&
                        m.StyleID == _holding.StyleID &&
                        m.JobID == _holding.JobID &&
                        m.DimensionsUnitID == _holding.DimensionsUnitID &&
                        m.DimensionsUnitSize == _holding.DimensionsUnitSize).ToArray();

                // Matching units net together: movements of -1.5 and +0.5 give -1.0, shown as
                // "1.00\nSHORT".
                var adjustment = counts.Sum(x => x.Units);
                // Checked before the zero test because an empty sum is also 0 and would otherwise
                // read as correct.
                if (!counts.Any())
                    return "NOT YET\nCOUNTED";
                else if (adjustment.IsEffectivelyEqual(0d))
                    return "CORRECT\nQUANTITY";
                else if (adjustment.IsEffectivelyLessThan(0d))
                    return $"{Math.Abs(adjustment):F2}\nSHORT";
                else
                    return $"{adjustment:F2}\nOVER";
            }
        }
        // Any other value count or input type yields an empty label.
        return "";
    }


}
