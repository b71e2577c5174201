/*
 * The three kinds of stock movement: issue, receive and transfer.
 */
namespace PRS.Avalonia.Modules;

public enum StockTransactionType
{
    Issue,
    Receive,
    Transfer
}
