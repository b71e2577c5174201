/*
 * Three multi-binding converters turn a stock location's stocktake state into a background brush,
 * a status image and a caption. Each accepts only two values: a StockLocationShell followed by a
 * StockLocationSelectionViewModel whose options have DisplayStockTakeInfo switched on. Each then
 * checks the same cases in the same order. A non-empty StocktakeId means a stocktake is in
 * progress. Next, a frequency other than Unknown means the location is scheduled, and it counts as
 * due when its next date falls on or before today. Anything else counts as unscheduled. Any other
 * input gets a fixed fallback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Data.Converters;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class StockLocationStockTakeColorConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Count == 2 && values[0] is StockLocationShell location && values[1] is StockLocationSelectionViewModel viewModel
                              && viewModel.Options.DisplayStockTakeInfo)
        {
            // An open stocktake takes priority over the schedule, so a location with both set
            // shows only the in-progress state.
            if (location.StocktakeId != Guid.Empty)
                return Brushes.Yellow;
            if (location.StocktakeFrequency != StockTakeFrequency.Unknown)
            {
                // Only the date parts are compared. For example, a next stocktake of today at
                // 23:00 counts as due, and the location shows orange.
                if (location.NextStocktake.Date <= DateTime.Today)
                    return Brushes.Orange;

                return Brushes.LightGreen;
            }

            return Brushes.Gainsboro;
        }
    
        // Shown when the inputs don't match or the stocktake display is turned off.
        return Brushes.LightYellow;
    }
}

public class StockLocationStockTakeStatusConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Count == 2 && values[0] is StockLocationShell location && values[1] is StockLocationSelectionViewModel viewModel
                              && viewModel.Options.DisplayStockTakeInfo)
        {
            if (location.StocktakeId != Guid.Empty)
                return Images.notification;
            if (location.StocktakeFrequency != StockTakeFrequency.Unknown)
            {
                if (location.NextStocktake.Date <= DateTime.Today)
                    return Images.circle_red;

                return Images.circle_green;
            }

            return Images.circle_gray;
        }
    
        // Returning null means no image is shown.
        return null;
    }
}

public class StockLocationLastStockTakeConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (values.Count == 2 && values[0] is StockLocationShell location && values[1] is StockLocationSelectionViewModel viewModel
                              && viewModel.Options.DisplayStockTakeInfo)
        {
            if (location.StocktakeId != Guid.Empty)
                return "Stocktake In Progress";
            
            if (location.StocktakeFrequency != StockTakeFrequency.Unknown)
            {
                // Scheduled locations show their next due date, and the last stocktake is not
                // shown for them.
                return $"Stocktake Due : {location.NextStocktake:dd MMM yy}";
            }

            // The last stocktake is shown only for unscheduled locations, and "Never" appears when
            // CoreUtils.IsEmpty reports no date.
            return CoreUtils.IsEmpty(location.LastStocktake) ?
                "Last Stocktake : Never" :
                $"Last Stocktake : {location.LastStocktake:dd MMM yy}";
        }
        
        // An empty caption is returned for unmatched input or when the stocktake display is turned
        // off.
        return "";
    }
}
