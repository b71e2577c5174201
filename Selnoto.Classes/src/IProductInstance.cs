/*
 * Describes a product instance by ID, style, stock dimensions and minimum stock settings.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public interface IProductInstance
    {
        Guid ID { get; set; }
        ProductStyleLink Style { get; set; }
        StockDimensions Dimensions { get; set; }
        ProductInstanceMinimumStock MinimumStock { get; set; }
    }
}
