/*
 * After a bill of materials item is saved with both a manufacturing packet and a purchase order
 * item, each record is pointed at the other so the pair stays cross-linked.
 */
using System.Collections.Concurrent;
using System.Linq;
using System;
using System.Linq.Expressions;

using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Scripting;


namespace PRSStores
{
    public class JobBillOfMaterialsItemStore : BaseStore<JobBillOfMaterialsItem>
    {
        protected override void AfterSave(JobBillOfMaterialsItem entity)
        {
            
            // Save the Purchase Order Item and Manufacturing Packet as well
            if (entity.Packet.ID != Guid.Empty && entity.PurchaseOrderItem.ID != Guid.Empty)
            {
                // Only ID and OrderItem.ID are loaded, on top of the required columns, because
                // only the order item link is rewritten. If no packet matches, this half is
                // skipped.
                var packet = Provider.Query<ManufacturingPacket>(Filter<ManufacturingPacket>.Where(x => x.ID).IsEqualTo(entity.Packet.ID), Columns.Required<ManufacturingPacket>().Add(x => x.ID, x => x.OrderItem.ID)).Rows.FirstOrDefault()?.ToObject<ManufacturingPacket>();
                if (packet != null)
                {
                    packet.OrderItem.ID = entity.PurchaseOrderItem.ID;
                    Provider.Save(packet);
                }
                
                // This mirrors the packet step in reverse: the purchase order item's Packet link
                // is set to the same packet.
                var po = Provider.Query<PurchaseOrderItem>(Filter<PurchaseOrderItem>.Where(x => x.ID).IsEqualTo(entity.PurchaseOrderItem.ID), Columns.Required<PurchaseOrderItem>().Add(x => x.ID, x => x.Packet.ID)).Rows.FirstOrDefault()?.ToObject<PurchaseOrderItem>();
                if (po != null)
                {
                    po.Packet.ID = entity.Packet.ID;
                    Provider.Save(po);
                }
            
            }
            
            // Unlike the other stores here, the base AfterSave runs after the linked records are
            // saved.
            base.AfterSave(entity);
        }
    }
}
