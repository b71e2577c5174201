/*
 * Extends job material with a read-only stock location.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IStockHolding: IJobMaterial
    {
        StockLocationLink Location { get; }
    }
}
