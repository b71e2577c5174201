/*
 * Filter choices for stock locations by stock-take status: all, overdue or current.
 */
namespace PRS.Avalonia.Modules;

public enum StockLocationStockTakeStatus
{
    All,
    Overdue,
    Current
}
