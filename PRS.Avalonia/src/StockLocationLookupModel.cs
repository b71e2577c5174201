/*
 * Passes the host, the filter factory and an optional file-name factory to the base repository,
 * which loads StockLocationLookupShell rows.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class StockLocationLookupModel : CoreRepository<StockLocationLookupModel, StockLocationLookupShell, StockLocation>
    {
        public StockLocationLookupModel(IModelHost host, Func<Filter<StockLocation>> filter, Func<string>? filename = null) : base(host, filter, filename)
        {
        }
    }
}
