namespace PRS.Avalonia.Modules;

/// <summary>
/// The kind of stock movement.
/// </summary>
public enum StockTransactionType
{
    Issue,
    Receive,
    Transfer
}

/// <summary>
/// Side of a stock transaction being shown.
/// </summary>
public enum StockTransactionView
{
    Source,
    Target
}
