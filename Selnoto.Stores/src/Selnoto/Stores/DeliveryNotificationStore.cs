/*
 * When a delivery notification is saved, marks its delivery as delivered and releases the
 * delivery's items, shipments and picking lists, except those tied to the notification's
 * RetainedItems. Items are loaded and updated in memory first. Shipment and picking list IDs are
 * gathered as the items are processed, along with the IDs that hold any retained item. Items are
 * saved before the shipments and picking lists. Shipments with no retained item then lose their
 * delivery link, and picking lists with no retained item are archived.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.Database;

namespace Selnoto.Stores
{
    internal class DeliveryNotificationStore : BaseStore<DeliveryNotification>
    {
        protected override void AfterSave(DeliveryNotification entity)
        {
            base.AfterSave(entity);
            // A notification not tied to a delivery changes nothing.
            if (!entity.Delivery.IsValid())
                return;

            var delivery = FindSubStore<Delivery>().Query(Filter<Delivery>.Where(x => x.ID).IsEqualTo(entity.Delivery.ID), 
                Columns.None<Delivery>().Add(x => x.ID, x => x.Delivered, x => x.Job.ID, x => x.Employee.ID, x => x.Number)
                ).Rows.FirstOrDefault()?.ToObject<Delivery>();
            if(delivery is null)
                return;

            // The delivered time is only set once, so a later notification keeps the first one.
            if (delivery.Delivered.IsEmpty())
            {
                delivery.Delivered = DateTime.Now;
                FindSubStore<Delivery>().Save(delivery, "Marked as Delivered");
            }

            var items = Provider
                .Query<DeliveryItem>(
                    Filter<DeliveryItem>.Where(x => x.Delivery.ID).IsEqualTo(entity.Delivery.ID),
                    Columns.None<DeliveryItem>()
                        .Add(x => x.ID,
                            x => x.DeliveredDate,
                            x => x.Shipment.ID,
                            x => x.Shipment.Code,
                            x => x.PickingList.ID,
                            x => x.PickingList.Deleted,
                            x => x.PickingList.Number)
                        )
                .Rows.Select(x => x.ToObject<DeliveryItem>())
                .ToArray();

            // shipments and pickingLists hold each ID once. The retained lists may repeat IDs,
            // which is harmless because a second removal below simply finds nothing.
            List<Guid> shipments = new List<Guid>();
            List<Guid> retainedShipments = new List<Guid>();
            List<Guid> pickingLists = new List<Guid>();
            List<Guid> retainedPickingLists = new List<Guid>();
            
            foreach (var item in items)
            {
                if (item.Shipment.IsValid())
                {
                    if (!shipments.Contains(item.Shipment.ID))
                    {
                        shipments.Add(item.Shipment.ID);
                    }
                }
                
                if (item.Shipment.IsValid())
                {
                    // A retained item keeps its shipment. Any other item gets the shipment code
                    // copied into ShipmentCode before the link is cleared, so the code survives
                    // the detachment.
                    if (entity.RetainedItems.Contains(item.ID))
                    {
                        retainedShipments.Add(item.Shipment.ID);
                    }
                    else
                    {
                        item.ShipmentCode = item.Shipment.Code;
                        item.Shipment.ID = Guid.Empty;
                        if (item.DeliveredDate.IsEmpty())
                        {
                            // The delivered date comes from the notification's Created time and is
                            // only filled when empty.
                            item.DeliveredDate = entity.Created;
                        }
                    }
                }
                
                if (item.PickingList.IsValid())
                {
                    if (!pickingLists.Contains(item.PickingList.ID))
                    {
                        pickingLists.Add(item.PickingList.ID);
                    }
                }
                
                if (item.PickingList.IsValid())
                {
                    if (entity.RetainedItems.Contains(item.ID))
                    {
                        retainedPickingLists.Add(item.PickingList.ID);
                    }
                    else
                    {
                        // Picking list items are not detached, only dated.
                        if (item.DeliveredDate.IsEmpty())
                        {
                            item.DeliveredDate = entity.Created;
                        }
                    }
                }
            }
            
            // Save the updated DeliveryItems first, so the delivery statuses are correct for the shipments/picking lists
            var toSave = items.Where(x=>x.IsChanged()).ToArray();
            // Items left unchanged, for example retained ones, are still saved, under a separate
            // audit note.
            var toMark = items.Where(x=>!x.IsChanged()).ToArray();
            if(toSave.Any())
                FindSubStore<DeliveryItem>().Save(toSave, "Item was marked as delivered");
            if(toMark.Any())
                FindSubStore<DeliveryItem>().Save(toMark, "Item was marked as NOT delivered");
            
            // Everything which has a fully delivered item, and isn't in the "retained shipments" list
            // gets removed from the delivery and marked as "Delivered"
            foreach (var retained in retainedShipments)
            {
                // A shipment stays on the delivery if even one of its items is retained. For
                // example, if shipment A has items 1 and 2 and item 2 is retained, A drops out of
                // shipments and keeps its delivery link.
                shipments.Remove(retained);
            }

            if (shipments.Any())
            {
                var shipmentObjects = FindSubStore<Shipment>().Query(
                    Filter<Shipment>.Where(x=> x.ID).InList(shipments.ToArray()),
                    Columns.None<Shipment>().Add(x => x.ID).Add(x=>x.Delivery.ID))
                    .ToObjects<Shipment>().ToList();
                foreach (var shipment in shipmentObjects)
                {
                    shipment.Delivery.ID = Guid.Empty;
                }

                FindSubStore<Shipment>().Save(shipmentObjects, "Marked As Delivered");
            }
            
            // Repeat for Picking Lists
            foreach (var retained in retainedPickingLists)
            {
                pickingLists.Remove(retained);
            }

            if (pickingLists.Any())
            {
                var pickingListObjects = FindSubStore<PickingList>().Query(
                    Filter<PickingList>.Where(x => x.ID).InList(pickingLists.ToArray()),
                    Columns.Required<PickingList>().Add(x => x.ID).Add(x => x.Archived))
                    .ToObjects<PickingList>().ToList();
                foreach (var pickingList in pickingListObjects)
                {
                    // Archived is set to now for every picking list left, replacing any earlier
                    // archive time.
                    pickingList.Archived = DateTime.Now;
                }

                FindSubStore<PickingList>().Save(pickingListObjects, "Marked As Delivered");

            }
        }
    }
}
