/*
 * Rebuilds purchase order item allocations from the JobRequisitionItemPurchaseOrderItem link
 * table. Update first deletes every PurchaseOrderItemAllocation row with raw SQL. Then, if the
 * link table exists, it reads each link joined to its job requisition item and purchase order
 * item, and saves one allocation per link in chunks of CHUNK_SIZE. Clearing comes first so that
 * the allocations made here are not mixed with ones already in the table. The link table is
 * dropped only when DESTRUCTIVE is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using ObmeLor.Core;
using ObmeLor.Database;

using Selnoto.Classes;

namespace PRS.Shared.Database_Update_Scripts;
internal class Update_8_24 : DatabaseUpdateScript
{
    public override VersionNumber Version => new VersionNumber(8, 24);

    public override bool Update()
    {
        var provider = DbFactory.NewProvider(Logger.Main);

        Clear_POIAs(provider);

        Migrate_JRIPOIs(provider);

        return true;
    }

    private void Clear_POIAs(IProvider provider)
    {
        Logger.Send(LogType.Information, "", "Clearing Existing POIAs");

        var sql = "delete from PurchaseOrderItemAllocation";
        // provider.Update runs the statement, and its return value is logged as the count of
        // cleared rows.
        var count = provider.Update(sql);

        Logger.Send(LogType.Information, "", $"Cleared {count} POIAs");
    }

    private void Migrate_JRIPOIs(IProvider provider)
    {
        if (provider.TableExists("JobRequisitionItemPurchaseOrderItem")) //NOTE: trying to drop table seems to cause this update to fail
        {
            Logger.Send(LogType.Information, "", $"Migrating JRIPOIs");
            //buildup a dictionary of po items and their current qty
            var poiQtys = provider.Query<PurchaseOrderItem>(null, Columns.None<PurchaseOrderItem>()
                .Add(x => x.ID)
                .Add(x => x.Qty),
                null, null, false, false)
                .ToObjects<PurchaseOrderItem>().ToDictionary(x => x.ID, x => x.Qty);
            // The left outer joins keep every link row even when its requisition item or purchase
            // order item has no match. The quantity is cast to double so it can be read with
            // Get<double> below.
            var sql = "select jripoi.[purchaseorderitem.id], jripoi.[jobrequisitionitem.id], jri.[job.id], cast(poi.[qty] as double) as [qty] from jobrequisitionitempurchaseorderitem jripoi left outer join jobrequisitionitem jri on jripoi.[jobrequisitionitem.id] = jri.[id] left outer join purchaseorderitem poi on jripoi.[purchaseorderitem.id] = poi.[id]";

            var sqlResults = provider.Query(sql).Rows.ToQueue();

            var handledPoList = new List<Guid>();

            while (sqlResults.Any())
            {
                List<PurchaseOrderItemAllocation> results = new();
                // Dequeue(CHUNK_SIZE) takes up to 500 rows at a time, so 1,200 links are saved as
                // 500, 500 and 200.
                foreach (var result in sqlResults.Dequeue(CHUNK_SIZE).ToList())
                {
                    // Each ID column is read as a string and parsed. A missing or unparseable
                    // value, as from an unmatched join, becomes Guid.Empty instead of throwing.
                    var poiID = Guid.TryParse(result.Get<string>("purchaseorderitem.id", true), out var tmpID) ? tmpID : Guid.Empty;
                    PurchaseOrderItemAllocation poia = new()
                    {
                        Item = new()
                        {
                            ID = poiID,
                        },
                        Job = new()
                        {
                            ID = Guid.TryParse(result.Get<string>("job.id", true), out tmpID) ? tmpID : Guid.Empty,
                        },
                        JobRequisitionItem = new()
                        {
                            ID = Guid.TryParse(result.Get<string>("jobrequisitionitem.id", true), out tmpID) ? tmpID : Guid.Empty,
                        },
                        Quantity = result.Get<double>("qty", true)
                    };
                    results.Add(poia);
                    handledPoList.Add(poiID);
                }
                provider.Save(results);
                Logger.Send(LogType.Information, "", $"- Created {results.Count} Allocations ({sqlResults.Count} remaining)");
            }
        }

        if (DESTRUCTIVE)
        {
            provider.DropTable("JobRequisitionItemPurchaseOrderItem");
        }
    }

    private static readonly int CHUNK_SIZE = 500;

    /// <summary>
    /// While this is false, the link table is kept after its rows are migrated.
    /// </summary>
    private static readonly bool DESTRUCTIVE = false;
}
