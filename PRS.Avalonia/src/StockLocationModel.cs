/*
 * Repository that loads StockLocationShell rows, passing the host, filter factory and optional
 * file-name factory to its base.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class StockLocationModel : CoreRepository<StockLocationModel, StockLocationShell, StockLocation>
    {
        public StockLocationModel(IModelHost host, Func<Filter<StockLocation>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
    }
}
