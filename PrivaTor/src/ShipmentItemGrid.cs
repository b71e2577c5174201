/*
 * Lists the delivery items of one shipment, which ShipmentItemGrid.CurrentShipmentID selects, and
 * handles linking items to the shipment and unlinking them. Reload filters rows by that ID, and
 * both DoAdd and CreateItem stamp it onto items. Removing an item that has a valid manufacturing
 * packet link detaches it from the shipment instead of deleting it. Items without such a link are
 * deleted outright.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class ShipmentItemGrid: DynamicDataGrid<DeliveryItem>
    {
        public ShipmentItemGrid()
        {
            HiddenColumns.Add(x => x.Barcode);
            HiddenColumns.Add(x => x.Shipment.ID);
            HiddenColumns.Add(x => x.Shipment.Code);
            HiddenColumns.Add(x => x.ShipmentCode);
            HiddenColumns.Add(x => x.PickingList.ID);
            HiddenColumns.Add(x => x.Setout.ID);
            HiddenColumns.Add(x => x.ManufacturingPacket.ID);
            HiddenColumns.Add(x => x.Delivery.ID);
            HiddenColumns.Add(x => x.Delivery.Number);
            HiddenColumns.Add(x => x.Delivery.Completed);
            HiddenColumns.Add(x => x.Delivery.Delivered);
        }
        
        /// <summary>
        /// Set by the owning panel before each Refresh. Guid.Empty means no shipment is chosen.
        /// </summary>
        public Guid CurrentShipmentID { get; set; }
        public Shipment CurrentShipment { get; set; }
        
        /// <summary>
        /// In-place row editing is turned off. Rows change only through add, delete and scans.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
            options.FilterRows = true;
            options.EditRows = false;
        }
        
        protected override void Reload(Filters<DeliveryItem> criteria, Columns<DeliveryItem> columns, ref SortOrder<DeliveryItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // When no shipment is chosen, the equality test is paired with the opposite test on
            // the same empty ID, and no row can meet both. In every case the result is sorted by
            // barcode.
            criteria.Add(Filter<DeliveryItem>.Where(x => x.Shipment.ID).IsEqualTo(CurrentShipmentID));
            if (CurrentShipmentID.Equals(Guid.Empty))
            {
                criteria.Add(Filter<DeliveryItem>.Where(x => x.Shipment.ID).IsNotEqualTo(CurrentShipmentID));
            }
            sort = new SortOrder<DeliveryItem>(x => x.Barcode);
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        /// <summary>
        /// Each row is handled on its own, so a single call can both delete some rows and detach
        /// others.
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            foreach (CoreRow row in rows)
            {
                if (!Entity.IsEntityLinkValid<DeliveryItem, ManufacturingPacketLink>(x => x.ManufacturingPacket, row))
                {
                    base.DeleteItems(row);
                    continue;
                }
                var item = row.ToObject<DeliveryItem>();
                item.Shipment.ID = Guid.Empty;
                item.ShipmentCode = "";
                // This save is synchronous and is made without the grid refreshing afterwards.
                new Client<DeliveryItem>().Save(item, $"Item removed from Rack {item.Shipment.Code}");
            }
        }
        
        /// <summary>
        /// Creating an item is blocked until a shipment is chosen.
        /// </summary>
        protected override bool CanCreateItems() => CurrentShipmentID != Guid.Empty && base.CanCreateItems();
        
        /// <summary>
        /// The picker offers only items that are on no shipment, are undelivered and have a
        /// manufacturing packet. The chosen items get CurrentShipmentID and are saved in one batch
        /// inside a modal progress window, and only if the rack check accepts them. The grid then
        /// reloads and raises its changed notification.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var dialog = new MultiSelectDialog<DeliveryItem>(
                Filter<DeliveryItem>
                    .Where(x => x.Shipment.ID).IsEqualTo(Guid.Empty)
                    .And(x => x.DeliveredDate).IsEqualTo(DateTime.MinValue)
                    .And(x => x.ManufacturingPacket.ID).IsNotEqualTo(Guid.Empty),
                DataColumns(),
                true
            );
            
            if (dialog.ShowDialog(filtertype: Syncfusion.Data.FilterType.Contains))
            {
                var updates = new List<DeliveryItem>();
                foreach (var row in dialog.Data().Rows)
                {
                    var item = row.ToObject<DeliveryItem>();
                    item.Shipment.ID = CurrentShipmentID;
                    updates.Add(item);
                }
                if (!RackDeliveryCheck.ConfirmAddToRack(updates, CurrentShipment))
                    return;
                Progress.ShowModal("Adding Items", (progress) =>
                {
                    new Client<DeliveryItem>().Save(updates, "Added to Rack by user");
                });
                Refresh(false, true);
                DoChanged();
            }
        }

        /// <summary>
        /// New items are linked to the current shipment from the start.
        /// </summary>
        public override DeliveryItem CreateItem()
        {
            var newItem = base.CreateItem();
            newItem.Shipment.ID = CurrentShipmentID;
            return newItem;
        }
    }
}
