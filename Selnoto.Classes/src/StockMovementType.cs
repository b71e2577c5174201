/*
 * Stock movement kinds numbered 0 to 7; aliases on the last three lines map onto the first five.
 */
namespace Selnoto.Classes;

public enum StockMovementType
{
    Receive = 0,
    Issue = 1,
    TransferOut = 2,
    TransferIn = 3,
    StockTake = 4,
    Use = 5, Invoice = 6, Deallocation = 7,
    Delivery = Receive, StockTakeIn = Receive, StockIn = Receive, Receipt = Receive, Return = Receive, AdHoc = Receive, Subscription = Receive,
    StockOut = Issue, Consumption = Issue, Shrinkage = Issue, StockTakeAdjustment = StockTake, Adjust = StockTake,
    /// <summary>
    /// StockTransfer_In and Transfer both equal TransferIn (3); StockTransfer_Out equals
    /// TransferOut (2).
    /// </summary>
    Transfer = TransferIn, StockTransfer_In = TransferIn, StockTransfer_Out = TransferOut
}
