/*
 * Before a delivery item is saved, derives its barcode from the setout number and sequence, and
 * logs when no barcode can be set. After save, the item may have both a manufacturing packet and a
 * shipment, with an original value recorded for the shipment link. In that case it reads the
 * global ShipmentSettings, and if CloseManufacturingPacketOnScan is on, it stamps the packet as
 * completed and archived and writes an audit entry.
 */
using System;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    internal class DeliveryItemStore : BaseStore<DeliveryItem>
    {
        protected override void BeforeSave(DeliveryItem entity)
        {
            base.BeforeSave(entity);

            if (!string.IsNullOrWhiteSpace(entity.Setout.Number) && entity.Sequence > 0)
            {
                // The sequence is zero-padded to at least three digits: setout number S12 with
                // sequence 7 gives S12-007, and sequence 1234 gives S12-1234. This overwrites any
                // existing barcode.
                entity.Barcode = string.Format("{0}-{1:D3}", entity.Setout.Number, entity.Sequence);
            }
            else if (string.IsNullOrWhiteSpace(entity.Barcode))
            {
                // Without a setout number or a positive sequence, an existing barcode is kept as
                // is; only a blank one is logged, and it stays blank.
                Logger.Send(LogType.Info, UserID, $"DeliveryItemStore.BeforeSave() - Barcode left blank: Item={entity.ID} Packet={entity.ManufacturingPacket.ID} Setout={entity.Setout.ID} SetoutNumber=[{entity.Setout.Number}] Sequence={entity.Sequence}");
            }
        }

        protected override void AfterSave(DeliveryItem entity)
        {
            base.AfterSave(entity);

            if (entity.ManufacturingPacket.IsValid() && entity.Shipment.IsValid())
            {
                if(entity.Shipment.HasOriginalValue(x => x.ID))
                {
                    // Settings are loaded on each qualifying save rather than held between saves.
                    var setting = new GlobalConfiguration<ShipmentSettings>("", new DbConfigurationProvider<GlobalSettings>(UserID)).Load(false);
                    if(setting.CloseManufacturingPacketOnScan)
                    {
                        var rowFilter =
                            Filter<ManufacturingPacket>.Where(x => x.ID).IsEqualTo(entity.ManufacturingPacket.ID);

                        // The packet is only returned while Completed or Archived is still unset,
                        // so a packet that is already both yields no row and is not saved again.
                        rowFilter.Ands.Add(Filter<ManufacturingPacket>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue)
                            .Or(x => x.Archived).IsEqualTo(DateTime.MinValue));

                        var row = Provider.Query<ManufacturingPacket>(rowFilter,
                                Columns.None<ManufacturingPacket>()
                                    .Add(x => x.ID, x => x.Completed, x => x.Archived))
                            .Rows.FirstOrDefault();

                        if (row is not null)
                        {
                            var packet = row.ToObject<ManufacturingPacket>();

                            // Only empty dates are filled, so an earlier completion or archive
                            // time is preserved.
                            if (packet.Completed.IsEmpty())
                            {
                                packet.Completed = DateTime.Now;
                            }

                            if (packet.Archived.IsEmpty())
                            {
                                packet.Archived = DateTime.Now;
                            }
                            
                            Provider.Save(packet);
                            AuditTrail(packet, new[] { "Closing/Archiving Packet due to Shipment Allocation" });
                        }
                    }
                }
            }
        }
    }
}
