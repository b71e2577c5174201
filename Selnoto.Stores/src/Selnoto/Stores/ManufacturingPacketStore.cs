/*
 * Keeps a manufacturing packet's delivery items and tracking kanban in step with it after each
 * save. UpdateDeliveryItems acts only when BarcodePrinted has an original value. A newly set
 * barcode creates delivery items for an approved packet, numbered after the setout's existing
 * items, and a cleared barcode deletes the packet's items through ClearDeliveryItems. For approved
 * packets the kanban status is then Archived if Completed or Archived is set, otherwise Sent if
 * Issued is set, otherwise None. A packet that is both issued and completed therefore shows
 * Archived.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Database;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace Selnoto.Stores
{
    public class ManufacturingPacketStore : BaseStore<ManufacturingPacket>
    {
        protected override void AfterSave(ManufacturingPacket entity)
        {
            base.AfterSave(entity);
            // Delivery items are handled before the kanban update, so it runs whatever the
            // delivery item step logged or skipped.
            UpdateDeliveryItems(entity);

            //Everytime the packet is changed, the Tracking Kanban needs to be updated
            if (!CoreUtils.IsEmpty(entity.Approved))
                UpdateTrackingKanban<ManufacturingPacketKanban, ManufacturingPacket, ManufacturingPacketLink>(entity,
                    m => entity.Completed != DateTime.MinValue || entity.Archived != DateTime.MinValue
                        ? KanbanStatus.Archived
                        : entity.Issued != DateTime.MinValue
                            ? KanbanStatus.Sent
                            : KanbanStatus.None);
        }

        /// <summary>
        /// Delivery item creation reads the packet's own fields, the setout number, job and
        /// description, and the template code from these columns.
        /// </summary>
        private static Columns<ManufacturingPacket> DeliveryItemColumns => Columns.Local<ManufacturingPacket>()
                .Add(x => x.Setout.Number)
                .Add(x => x.Setout.Job.ID)
                .Add(x => x.Setout.Description)
                .Add(x => x.ManufacturingTemplate.Code);

        private void UpdateDeliveryItems(ManufacturingPacket entity)
        {
            // Without a recorded original value for BarcodePrinted, the barcode is treated as
            // unchanged and nothing happens.
            if (!entity.HasOriginalValue(x => x.BarcodePrinted)) return;
            if (!entity.BarcodePrinted.IsEmpty()) // printed a new barcode
            {
                // The packet is read again with DeliveryItemColumns so that the setout and
                // template fields the items are built from are loaded.
                var row = Provider.Query<ManufacturingPacket>(
                    Filter<ManufacturingPacket>.Where(x => x.ID).IsEqualTo(entity.ID),
                    DeliveryItemColumns)
                    .Rows.FirstOrDefault();
                if (row == null)
                    return;
                var packet = row.ToObject<ManufacturingPacket>();
                if (packet.Approved.IsEmpty())
                {
                    Logger.Send(LogType.Information, UserID, $"ManufacturingPacketStore.UpdateDeliveryItems() - Packet {packet.Serial} not approved, no delivery items created");
                    return;
                }
                // A missing setout number is only logged as an error, and creation still goes
                // ahead.
                if (string.IsNullOrWhiteSpace(packet.Setout.Number))
                {
                    Logger.Send(LogType.Error, UserID, $"ManufacturingPacketStore.UpdateDeliveryItems() - Packet {packet.Serial} Setout {packet.Setout.ID} has no Number, barcodes will be blank");
                }
                var pistore = FindSubStore<DeliveryItem>(); // this is in here as a sub-store
                // The ascending sort puts the highest sequence last: with items numbered 1 to 12,
                // maxseq is 12, and an empty setout gives 0.
                var res = pistore.Query(
                    Filter<DeliveryItem>.Where(x => x.Setout.ID).IsEqualTo(packet.Setout.ID),
                    Columns.None<DeliveryItem>().Add(x => x.Sequence).Add(x => x.ManufacturingPacket.ID),
                    new SortOrder<DeliveryItem>(x => x.Sequence, SortDirection.Ascending))
                    .Rows;
                var maxseq = res.Any() ? res.Last().Get<DeliveryItem, int>(c => c.Sequence) : 0;
                // If any item in the setout already links to this packet, none are created, so
                // printing the barcode again adds no duplicates.
                if (!res.Any(r => r.Get<DeliveryItem, Guid>(c => c.ManufacturingPacket.ID) == packet.ID))
                {
                    var items = packet.CreateDeliveryItems(maxseq).ToArray();
                    if (items.Any())
                        pistore.Save(items, "Manufacturing Packet Barcode has been issued");
                    Logger.Send(LogType.Information, UserID, $"ManufacturingPacketStore.UpdateDeliveryItems() - Packet {packet.Serial}: created {items.Length} delivery items");
                }
                else
                    Logger.Send(LogType.Information, UserID, $"ManufacturingPacketStore.UpdateDeliveryItems() - Packet {packet.Serial}: delivery items already exist, skipped");
            }
            else // barcode revoked
            {
                // A cleared barcode removes every delivery item linked to this packet.
                ClearDeliveryItems(entity, "Manufacturing Packet Barcode has been revoked");
            }
        }

        private void ClearDeliveryItems(ManufacturingPacket entity, string message)
        {
            // The delete is skipped only when BarcodePrinted is both unchanged and empty; calls
            // from UpdateDeliveryItems always have a changed value, so they delete.
            if (!entity.HasOriginalValue(x => x.BarcodePrinted) && entity.BarcodePrinted.IsEmpty())
                return; // barcode was never printed, do nothing
            var pistore = FindSubStore<DeliveryItem>();
            // Only IDs are loaded, which is enough to identify the rows passed to Delete along
            // with the message.
            var res = pistore.Query(
                Filter<DeliveryItem>.Where(x => x.ManufacturingPacket.ID).IsEqualTo(entity.ID),
                Columns.None<DeliveryItem>().Add(x => x.ID))
                .Rows.Select(r => r.ToObject<DeliveryItem>());
            pistore.Delete(res, message);
        }
    }
}
