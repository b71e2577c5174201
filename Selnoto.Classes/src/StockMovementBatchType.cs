/*
 * Four movement batch kinds, with many aliases spread across the last two lines.
 */
namespace Selnoto.Classes;

public enum StockMovementBatchType
{
    Stocktake = 0,
    Receipt = 1,
    Issue = 2,
    Transfer = 3,
    Adjustment = Stocktake, Received = Receipt, PickingList = Issue, StockTake = Stocktake, StockTakeAdjust = Stocktake, MiscStockTake = Stocktake, Manual = Stocktake,
    /// <summary>
    /// Adjust aliases Transfer, while Adjustment on the previous line aliases Stocktake.
    /// </summary>
    Adjust = Transfer, AdjustStockLocation = Transfer, Return = Transfer, System = Transfer, Consumption = Issue
}
