namespace Selnoto.Classes;

/// <summary>
/// Transfers take two values, TransferOut and TransferIn, one for each side.
/// </summary>
public enum StockMovementType
{
    Receive = 0,
    Issue = 1,
    TransferOut = 2,
    TransferIn = 3,
    StockTake = 4
}
