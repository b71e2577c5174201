/*
 * Turns a stock transaction and a location ID into display text. It picks the source-side view
 * when the location matches the transaction's source, and the target-side view for any other
 * location.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace PRS.Avalonia.Modules;

public class TransactionDisplayConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count == 2)
        {
            var transaction = values[0] as StockTransaction;
            if (transaction != null)
            {
                var locationID = values[1] as Guid?;
                if (locationID != null)
                {
                    // Matching the source location shows the source view, any other location
                    // shows the target view.
                    return transaction.Display(locationID == transaction.Source.LocationID ? StockTransactionView.Source : StockTransactionView.Target);
                }
            }
        }
        // Any other input yields an empty string rather than null: a value count other than two,
        // no transaction, or no Guid.
        return "";
    }
}
