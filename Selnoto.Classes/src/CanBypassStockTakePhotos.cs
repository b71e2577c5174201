/*
 * Declares a security descriptor on the disabled base, tied to WarehouseLicense and StockHolding,
 * adding only a Caption string.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("Bypass Photos and Notes on StockTakes")]
    public class CanBypassStockTakePhotos : DisabledSecurityDescriptor<WarehouseLicense, StockHolding>
    {
        public CanBypassStockTakePhotos() : base()
        {

        }
    }
}
