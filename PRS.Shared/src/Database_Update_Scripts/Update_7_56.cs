/*
 * Rebuilds stock holdings from the stock movement history. All movements are loaded with just the
 * columns the totals need and grouped in memory into one holding per product, location, style,
 * job, unit and unit size. Each holding sums the units, quantity, value and availability of its
 * movements. Holdings whose units net to roughly zero are then dropped, and the rest are saved in
 * batches of 1000, with progress logged throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Wpf;

namespace PRS.Shared.Database_Update_Scripts
{
    internal class Update_7_56 : DatabaseUpdateScript
    {
        public override VersionNumber Version => new VersionNumber(7, 56);

        public override bool Update()
        {
            // Rebuild all the Stock Holdings
            var holdings = new List<StockHolding>();

            Logger.Send(LogType.Information, "", "- Loading Stock Movements");
            var movements = DbFactory.NewProvider(Logger.Main).Query<Selnoto.Classes.StockMovement>(null, Columns.None<Selnoto.Classes.StockMovement>()
                .Add(x => x.ID)
                .Add(x => x.Location.ID)
                .Add(x => x.Product.ID)
                .Add(x => x.Style.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.Dimensions.Unit.ID)
                .Add(x => x.Dimensions.Quantity)
                .Add(x => x.Dimensions.Height)
                .Add(x => x.Dimensions.Width)
                .Add(x => x.Dimensions.Length)
                .Add(x => x.Dimensions.Weight)
                .Add(x => x.Dimensions.UnitSize)
                .Add(x => x.Dimensions.Value)
                .Add(x => x.JobRequisitionItem.ID)
                .Add(x => x.Units)
                .Add(x => x.Cost));
            Logger.Send(LogType.Information, "", $"Processing {movements.Rows.Count} Stock Movements");
            foreach (var row in movements.Rows)
            {
                var movement = row.ToObject<StockMovement>();
                // This is a linear search over the holdings built so far, so each movement costs
                // time in proportion to the number of distinct keys. All six fields must match for
                // a movement to join an existing holding.
                var holding = holdings.FirstOrDefault(x =>
                    x.Product.ID == movement.Product.ID &&
                    x.Location.ID == movement.Location.ID &&
                    x.Style.ID == movement.Style.ID &&
                    x.Job.ID == movement.Job.ID &&
                    x.Dimensions.Unit.ID == movement.Dimensions.Unit.ID &&
                    x.Dimensions.UnitSize == movement.Dimensions.UnitSize
                );
                if (holding == null)
                {
                    holding = new StockHolding();
                    holding.Location.ID = movement.Location.ID;
                    holding.Product.ID = movement.Product.ID;
                    holding.Style.ID = movement.Style.ID;
                    holding.Job.ID = movement.Job.ID;
                    // Dimensions, including Weight and Value, come from the first movement seen
                    // for this key; later movements with the same key do not change them.
                    holding.Dimensions.CopyFrom(movement.Dimensions);
                    holdings.Add(holding);
                }

                // Worked example: movements of 5 and -2 units, each with Dimensions.Value 2.5 and
                // Cost 10, give Units 3, Qty 7.5, Value 30 and AverageValue 10. Weight is
                // recomputed from the running Qty each time, so it ends up matching the full
                // total.
                holding.Units += movement.Units;
                holding.Qty += movement.Units * movement.Dimensions.Value;
                holding.Value += movement.Units * movement.Cost;
                // Only movements not tied to a job requisition item count as available.
                holding.Available += movement.JobRequisitionItem.ID == Guid.Empty ? movement.Units : 0;
                holding.Weight = holding.Qty * holding.Dimensions.Weight;
                holding.AverageValue = holding.Units != 0 ? holding.Value / holding.Units : 0;
                if (row.Index > 0 && row.Index % 1000 == 0)
                {
                    Logger.Send(LogType.Information, "", $"Processed {row.Index} movements / {holdings.Count} holdings");
                }
            }
            if (movements.Rows.Count % 1000 != 0)
            {
                Logger.Send(LogType.Information, "", $"Processed {movements.Rows.Count} movements / {holdings.Count} holdings");
            }
            try
            {
                // A holding whose movements cancel out, such as +5 then -5 units, has Units 0 and
                // is not saved.
                var validHoldings = holdings.Where(x => Math.Abs(x.Units) >= 0.000001F).ToList();
                Logger.Send(LogType.Information, "", $"Saving {validHoldings.Count} non-empty Stock Holdings");
                var lines = new List<StockHolding>();
                for (var i = 0; i < validHoldings.Count; i++)
                {
                    lines.Add(validHoldings[i]);
                    if (lines.Count == 1000)
                    {
                        DbFactory.NewProvider(Logger.Main).Save(lines);
                        Logger.Send(LogType.Information, "", $"Saved {i + 1}/{validHoldings.Count} Stock Holdings");
                        lines.Clear();
                    }
                }

                // Saves the final partial batch, so 2500 holdings are written as 1000, 1000 and
                // then 500.
                if (lines.Any())
                {
                    DbFactory.NewProvider(Logger.Main).Save(lines);
                    Logger.Send(LogType.Information, "", $"Saved {validHoldings.Count}/{validHoldings.Count} Stock Holdings");
                }
            }
            catch (Exception ex)
            {
                // An exception while saving is logged by its message only, and the update still
                // returns true.
                Logger.Send(LogType.Error, "", ex.Message);
            }
            return true;
        }
    }
}
