/*
 * Five supplier product order strategies; Exact, being zero, is the default.
 */
namespace Selnoto.Classes;

public enum SupplierProductOrderStrategy
{
    Exact = 0,
    RoundUp = 1,
    LowestUnitPrice = 2,
    LowestOverallPrice = 3,
    LowestOverstock = 4
}
