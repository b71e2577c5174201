/*
 * Performs three separate data corrections in order. It sets the Done flag on requisition items
 * that have been picked. It gives undelivered delivery items linked to taken requisitions the
 * requisition's Filled date as their delivered date. It copies each form's description onto
 * manufacturing packet stages that have none. Each step queries only the columns it needs, changes
 * the objects in memory and saves them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;

namespace PRS.Shared.Database_Update_Scripts
{
    public class Update_8_02: DatabaseUpdateScript
    {
        public override VersionNumber Version => new(8, 2);


        private static void PopulateDone()
        {
            // Only items not yet Done that have a Picked date are loaded, so the loop below sets
            // Done to true on every loaded item.
            var items = DbFactory.NewProvider(Logger.Main)
                .Query<RequisitionItem>(Filter<RequisitionItem>.Where(x => x.Done).IsEqualTo(false).And(x => x.Picked).IsNotEqualTo(DateTime.MinValue),
                    Columns.None<RequisitionItem>()
                        .Add(x => x.ID)
                        .Add(x => x.Picked)
                        .Add(x => x.Done))
                .ToList<RequisitionItem>();
            Logger.Send(LogType.Information, "", $"Populating Done flag for {items.Count} RequisitionItems");
            foreach ( var item in items )
                item.Done = item.Picked != DateTime.MinValue;
            Logger.Send(LogType.Information, "", "Done populating Done flag!");
            DbFactory.NewProvider(Logger.Main).Save(items);
        }

        private static void UpdateUndeliveredItems()
        {
            // Requisitions with a TakenBy set are indexed by ID, so each delivery item can look up
            // its own requisition's Filled date.
            var requisitions = DbFactory.NewProvider(Logger.Main)
                .Query<Requisition>(Filter<Requisition>.Where(x => x.TakenBy.ID).IsNotEqualTo(Guid.Empty),
                    Columns.None<Requisition>()
                        .Add(x => x.ID)
                        .Add(x => x.Filled))
                .ToObjects<Requisition>()
                .ToDictionary(x => x.ID, x => x);
            var requisitionIDs = requisitions.Keys.ToArray();
            // InList limits the delivery items to those linked to one of the taken requisitions. A
            // DeliveredDate equal to DateTime.MinValue marks an item as undelivered.
            var items = DbFactory.NewProvider(Logger.Main)
                .Query<DeliveryItem>(Filter<DeliveryItem>.Where(x => x.DeliveredDate).IsEqualTo(DateTime.MinValue).And(x => x.RequisitionLink.ID).InList(requisitionIDs),
                    Columns.None<DeliveryItem>()
                        .Add(x => x.ID)
                        .Add(x => x.RequisitionLink.ID))
                .ToArray<DeliveryItem>();
            Logger.Send(LogType.Information, "", $"Found {items.Length} undelivered DeliveryItems linked to Taken requisitions.");
            foreach ( var item in items )
            {
                // TryGetValue leaves an item unchanged if its requisition ID is not in the
                // dictionary.
                if (requisitions.TryGetValue(item.RequisitionLink.ID, out var requisition))
                    item.DeliveredDate = requisition.Filled;
            }
            DbFactory.NewProvider(Logger.Main).Save(items);
            Logger.Send(LogType.Information, "", "Updated DeliveryItem.DeliveredDate = Requisition.Filled");
        }

        private static void PopulateManufacturingPacketStageDescription()
        {
            // Only the ID and the linked form's description are loaded, which is all the copy
            // below needs.
            var table = DbFactory.NewProvider(Logger.Main).Query<ManufacturingPacketStage>(
                Filter<ManufacturingPacketStage>.Where(x => x.Description).IsEqualTo(null),
                Columns.None<ManufacturingPacketStage>()
                    .Add(x => x.ID)
                    .Add(x => x.Form.Description)
            );
            Logger.Send(LogType.Information, "", $"Populating Description for {table.Rows.Count} ManufacturingPacketStages");
            // Rows are turned into objects and saved 1000 at a time. With 2500 rows, the passes
            // cover rows 0–999, 1000–1999 and 2000–2499 and log 0.00%, 40.00% and 80.00%.
            for ( var n = 0; n < table.Rows.Count; n += 1000 )
            {
                Logger.Send(LogType.Information, "", $"{((double)n / table.Rows.Count) * 100.0:F2}%");
                var stages = new List<ManufacturingPacketStage>(1000);
                // Math.Min stops the last pass at the final row instead of reading past the end.
                for ( var i = n; i < Math.Min(n + 1000, table.Rows.Count); i++ )
                {
                    stages.Add(table.Rows[i].ToObject<ManufacturingPacketStage>());
                }
                foreach ( var stage in stages )
                {
                    stage.Description = stage.Form.Description;
                }
                DbFactory.NewProvider(Logger.Main).Save(stages);
            }
            Logger.Send(LogType.Information, "", "Done populating Description!");
        }
        
        /// <summary>
        /// Each step saves its own changes before the next one starts.
        /// </summary>
        public override bool Update()
        {
            PopulateDone();
            UpdateUndeliveredItems();
            PopulateManufacturingPacketStageDescription();
            return true;
        }
    }
}
