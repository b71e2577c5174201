/*
 * Exposes read-only job, product, style and stock dimensions for a material line.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IJobMaterial
    {
        JobLink Job { get; }
        ProductLink Product { get; }
        ProductStyleLink Style { get; }
        StockDimensions Dimensions { get; }
    }
}
