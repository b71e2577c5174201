/*
 * Rebuilds each stock location's stocktake dates from the LastStockTake values of the stock
 * holdings at that location, and resets every location's StocktakeFrequency to Never. Holdings are
 * loaded once and grouped by location ID, then each location is matched to its group. Locations
 * are saved in batches of 500, with a final partial batch after the loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{
    public class Update_7_66: DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 66);
            }
        }

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Updating Stocktake History");            
            
            // Only the ID, location ID and LastStockTake are loaded. Grouping by Location.ID gives
            // one group for each location that has at least one holding.
            var holdings = DbFactory.NewProvider(Logger.Main).Query<StockHolding>(
                new Filter<StockHolding>().All(), 
                Columns.None<StockHolding>().Add(x => x.ID).Add(x => x.Location.ID).Add(x => x.LastStockTake)
            ).ToObjects<StockHolding>().GroupBy(x => x.Location.ID).ToArray();
            
            var locations = DbFactory.NewProvider(Logger.Main).Query<StockLocation>(
                new Filter<StockLocation>().All(),
                Columns.None<StockLocation>()
                    .Add(x => x.ID)
                    .Add(x => x.LastStocktake)
                    .Add(x => x.CurrentStocktake)
                    .Add(x => x.StocktakeFrequency)
                    .Add(x => x.NextStocktake)
            ).ToArray<StockLocation>();

            var saveLocations = new List<StockLocation>();
            var count = 0;
            foreach (var _location in locations)
            {
                var holding = holdings.FirstOrDefault(x => x.Key == _location.ID);
                // A location with no holdings has no group and falls to the else branch, which
                // clears both dates.
                if (holding != null)
                {
                    // If any holding has never been stocktaked, the location counts as
                    // mid-stocktake: CurrentStocktake becomes the earliest non-empty LastStockTake
                    // and LastStocktake is cleared. For holdings dated t2, empty and t1, with t1
                    // before t2, CurrentStocktake is t1. If every holding is empty, MinBy finds
                    // nothing and the value falls back to DateTime.MinValue.
                    if (holding.Any(x => x.LastStockTake.IsEmpty()))
                    {
                        _location.CurrentStocktake = holding.Where(x => !x.LastStockTake.IsEmpty()).MinBy(x => x.LastStockTake)?.LastStockTake ?? DateTime.MinValue;
                        _location.LastStocktake = DateTime.MinValue;
                    }
                    else
                    {
                        // When every holding has a date, the stocktake is treated as finished:
                        // there is no current stocktake, and LastStocktake is the latest of the
                        // dates.
                        _location.CurrentStocktake = DateTime.MinValue;
                        _location.LastStocktake = holding.MaxBy(x => x.LastStockTake)?.LastStockTake ?? DateTime.MinValue;
                    }
                }
                else
                {
                    _location.CurrentStocktake = DateTime.MinValue;
                    _location.LastStocktake = DateTime.MinValue;
                }

                _location.StocktakeFrequency = StockTakeFrequency.Never;
                saveLocations.Add(_location);
                // Every 500 locations are saved and the list is cleared, and count keeps the
                // running total. For example, 1200 locations log 500, 1000 and then 1200 from the
                // final save.
                if (saveLocations.Count >= 500)
                {
                    count += 500;
                    Logger.Send(LogType.Information, "", $"- Saving {count} Locations");
                    DbFactory.NewProvider(Logger.Main).Save(saveLocations);
                    saveLocations.Clear();
                }
            }
            if (saveLocations.Any())
            {
                count += saveLocations.Count;
                Logger.Send(LogType.Information, "", $"- Saving {count} Locations");
                DbFactory.NewProvider(Logger.Main).Save(saveLocations);
            }

            return true;
        }
    }
}
