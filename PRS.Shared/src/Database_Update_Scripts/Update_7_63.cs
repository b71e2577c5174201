/*
 * Gives every stock movement that has no Type a value derived from its quantities, its batch type
 * and its "IsTransfer" column. Movements are read in pages of at most 1000 rows with only the
 * needed columns. Each page is classified and saved, and the query is run again until it returns
 * nothing.
 */
using System;
using System.Collections.Generic;

using ObmeLor.Core;

using Selnoto.Classes;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{
    public class Update_7_63: DatabaseUpdateScript
    {
        public override VersionNumber Version
        {
            get
            {
                return new VersionNumber(7, 63);
            }
        }

        public override bool Update()
        {
            Logger.Send(LogType.Information, "", "Updating uninitialised stock movement types");

            var count = 0;
            
            // The loop has no page offset: it always asks for the first 1000 movements whose Type
            // is still null. It therefore ends only once the saved movements stop matching that
            // filter.
            while (true)
            {
                var table = DbFactory.NewProvider(Logger.Main).Query(
                    typeof(StockMovement),
                    Filter<StockMovement>.Where(x => x.Type).IsEqualTo(null),
                    Columns.None<StockMovement>()
                        .Add(x => x.ID)
                        .Add(x => x.Received)
                        .Add(x => x.Issued)
                        .Add(x => x.Batch.Type)
                        .Add("IsTransfer"),
                    null,
                    CoreRange.Database(1000)
                );
                if (table.Rows.Count == 0)
                    break;
                count += table.Rows.Count;
                // count is cumulative, so the message shows the running total, such as 1000 and
                // then 2000, not the size of this page.
                Logger.Send(LogType.Information, "", $"Updating {count} movements");
                var movements = new List<StockMovement>();
                foreach (var row in table.Rows)
                {
                    // IsTransfer is read from the row rather than from the object because it is
                    // fetched by name as an extra column.
                    var transfer = row.Get<bool>("IsTransfer");
                    var movement = row.ToObject<StockMovement>();
                    // Transfers are split by direction: a positive Received gives TransferIn, and
                    // zero or a negative value gives TransferOut.
                    if (transfer)
                    {
                        if (movement.Received > 0)
                            movement.Type = StockMovementType.TransferIn;
                        else
                            movement.Type = StockMovementType.TransferOut;
                    }
                    else
                    {
                        // Among non-transfers, a StockTakeAdjust batch takes precedence over the
                        // Received test, so a stocktake adjustment that received stock is still
                        // StockTakeAdjustment.
                        if (movement.Batch.Type == StockMovementBatchType.StockTakeAdjust)
                            movement.Type = StockMovementType.StockTakeAdjustment;
                        else
                        {
                            // For example, Received 5 gives StockIn, and Received 0 gives StockOut
                            // whatever Issued holds.
                            if (movement.Received > 0)
                                movement.Type = StockMovementType.StockIn;
                            else
                                movement.Type = StockMovementType.StockOut;
                        }
                    }
                    movement.SetOriginalValue(x => x.Type, StockMovementType.StockIn);

                    movements.Add(movement);
                }
                DbFactory.NewProvider(Logger.Main).Save(movements);

            }
            
            return true;
        }
    }
}
