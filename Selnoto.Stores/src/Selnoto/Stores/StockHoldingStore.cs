/*
 * Stock holding store with no behaviour beyond the base store.
 */
namespace Selnoto.Stores
{
    using Classes;

    using ObmeLor.Core;

    public class StockHoldingStore : BaseStore<StockHolding>
    {
    }
}
