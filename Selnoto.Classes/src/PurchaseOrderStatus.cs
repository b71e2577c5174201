/*
 * Purchase order states numbered 0 to 3, with Draft as the default zero.
 */
namespace Selnoto.Classes
{
    public enum PurchaseOrderStatus
    {
        Draft = 0,
        Issued = 1,
        Closed = 2,
        Cancelled = 3
    }
}
