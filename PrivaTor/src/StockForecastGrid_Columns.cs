/*
 * Defines the tags that mark forecast grid columns; the UI component matches them to pick each
 * cell's foreground and background colour.
 */
using System.Windows;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public partial class StockForecastGrid
{
    
    private enum ColumnTag
    {
        UsageDays,
        Usage,
        MinimumStockRequired,
        GeneralStockHoldings,
        GeneralPurchaseOrders,
        JobStockRequired,
        JobStockHoldings,
        JobPurchaseOrders,
        BalanceRequired
    }
}
