/*
 * Lists the items of one purchase order and lets the user mark each as delivered. Marking saves a
 * delivery item, and unmarking deletes it. The OrderID setter loads the delivery items already
 * recorded for that order into DeliveryItems and then refreshes the grid, and Reload filters the
 * grid rows by the same order. CheckCode and ConfirmClick toggle one item or every item, keeping
 * DeliveryItems in step with each save or delete. ConfirmedImage and DeliveryDocketReady read
 * DeliveryItems to show ticks and to report whether every listed item has been recorded.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using ObmeLor.WPF;

namespace PrivaTor
{
    public class DeliveryBuilderGrid : DynamicDataGrid<PurchaseOrderItem>
    {
        private readonly ImageSource tick = Lucide.check_circle; 
        /// <summary>
        /// Purchase order whose items are shown. Reload filters on it, and setting it through
        /// OrderID also reloads DeliveryItems.
        /// </summary>
        private Guid _orderid = Guid.Empty;

        public DeliveryBuilderGrid() : base()
        {
            DeliveryItems = null;

            // CheckCode and ConfirmClick read the packet and job IDs from each row to fill in new
            // delivery items, so these columns are registered with the grid as hidden columns.
            HiddenColumns.Add(x => x.Packet.ID);
            HiddenColumns.Add(x => x.PurchaseOrder.PONumber);
            HiddenColumns.Add(x => x.Packet.Setout.ID);
            HiddenColumns.Add(x => x.Packet.Setout.Job.ID);

            ActionColumns.Add(new DynamicImageColumn(ConfirmedImage, ConfirmClick));

            RowHeight = 35;
            FontSize = 20;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
        }

        /// <summary>
        /// Stays null until OrderID is first set. After that it is updated in place on each save or
        /// delete, so the tick column changes without a fresh query.
        /// </summary>
        public CoreTable? DeliveryItems { get; private set; }
        public  Guid OrderID { get => _orderid; 
            set { 
                _orderid = value; 
                // DeliveryItems is loaded before Refresh so that ConfirmedImage can match the
                // reloaded rows against it.
                DeliveryItems = new Client<DeliveryItem>().Query(
                    Filter<DeliveryItem>.Where(x => x.OrderItem.PurchaseOrder.ID).IsEqualTo(value),
                    Columns.None<DeliveryItem>().Add(
                        x => x.ID,
                        x => x.Delivery.ID,
                        x => x.OrderItem.ID,
                        x => x.OrderItem.PurchaseOrder.ID,
                        x => x.Description));
                Refresh(true, true);
            }
        }
        /// <summary>
        /// New delivery items are saved against this delivery, so it must be set before any row is
        /// confirmed.
        /// </summary>
        public Guid DeliveryID { get; set; }

        /// <summary>
        /// Returns true only when both tables have rows and every grid row has a delivery item
        /// whose OrderItem.ID equals the row's ID. Extra delivery items do not affect the result.
        /// </summary>
        public bool DeliveryDocketReady()
        {
            if (DeliveryItems == null || !DeliveryItems.Rows.Any())
                return false;

            if (Data == null || !Data.Rows.Any())
                return false;

            foreach(var row in Data.Rows)
            {
                var orderid = row.Get<PurchaseOrderItem, Guid>(c => c.ID);
                var dItem = DeliveryItems.Rows.FirstOrDefault(r => r.Get<DeliveryItem, Guid>(c => c.OrderItem.ID).Equals(orderid));
                if (dItem == null)
                    return false;
            }
            
            return true;
        }

        private bool ConfirmClick(CoreRow? row)
        {
            // A null row is the column header. Clicking it toggles every row: rows without a
            // delivery item get one saved, and rows that have one get it deleted.
            if (row == null)
            {
                foreach (var r in Data.Rows)
                {
                    var oid = r.Get<PurchaseOrderItem, Guid>(c => c.ID);
                    var dItem = DeliveryItems!.Rows.FirstOrDefault(r => r.Get<DeliveryItem, Guid>(c => c.OrderItem.ID).Equals(oid));
                    if (dItem == null)
                    {
                        var item = new DeliveryItem();
                        item.OrderItem.ID = oid;
                        item.Delivery.ID = DeliveryID;
                        // For a row with Qty 3 and Description "Panel", this gives "3 x Panel ",
                        // trailing space included.
                        item.Description = $"{r.Get<PurchaseOrderItem, double>(c => c.Qty)} x {r.Get<PurchaseOrderItem, string>(c => c.Description)} ";
                        item.ManufacturingPacket.ID = r.Get<PurchaseOrderItem, Guid>(c => c.Packet.ID);
                        item.Job.ID = r.Get<PurchaseOrderItem, Guid>(c => c.Packet.Setout.Job.ID);
                        item.Type = DeliveryItemType.Scanned;
                        new Client<DeliveryItem>().Save(item, "Scanned By DeliveryBuilder");
                        DeliveryItems!.LoadRow(item);
                    }
                    else
                    {
                        var obj = dItem.ToObject<DeliveryItem>();
                        new Client<DeliveryItem>().Delete(obj, "Removed By DeliveryBuilder");
                        // Removes the delivery row by its own index, so the local table matches
                        // the deleted record.
                        DeliveryItems!.Rows.RemoveAt(dItem.Index);
                    }
                }
                
                DoChanged();
                return true;
            }
            else
            {
                // Before OrderID is set there is nothing to match against, so the click does
                // nothing.
                if (DeliveryItems == null)
                    return false;

                var oid = row.Get<PurchaseOrderItem, Guid>(c => c.ID);

                try
                {
                    CheckCode(oid);
                    DoChanged();
                    return true;
                }
                catch(Exception e)
                {
                    MessageBox.Show(e.Message);
                    return false;
                }
            }
        }
        
        /// <summary>
        /// Toggles one order item. It returns true when a delivery item is created and false when
        /// an existing one is deleted. It throws if the item is not among the grid's loaded rows,
        /// and ConfirmClick shows that message.
        /// </summary>
        public bool CheckCode(Guid oid)
        {
            var row = Data.Rows.Where(r => r.Get<PurchaseOrderItem, Guid>(c => c.ID).Equals(oid)).FirstOrDefault();
            if (row == null)
                throw new Exception("Cannot find Order Item: " + oid.ToString());

            var dItem = DeliveryItems!.Rows.FirstOrDefault(r => r.Get<DeliveryItem, Guid>(c => c.OrderItem.ID).Equals(oid));
            if (dItem == null)
            {
                var item = new DeliveryItem();
                item.OrderItem.ID = oid;
                item.Delivery.ID = DeliveryID;
                item.Description = $"{row.Get<PurchaseOrderItem, double>(c => c.Qty)} x {row.Get<PurchaseOrderItem, string>(c => c.Description)} ";
                item.ManufacturingPacket.ID = row.Get<PurchaseOrderItem, Guid>(c => c.Packet.ID);
                item.Job.ID = row.Get<PurchaseOrderItem, Guid>(c => c.Packet.Setout.Job.ID);
                item.Type = DeliveryItemType.Scanned;
                new Client<DeliveryItem>().Save(item, "Scanned By DeliveryBuilder");
                DeliveryItems!.LoadRow(item);
                return true;
            }
            else
            {
                var obj = dItem.ToObject<DeliveryItem>();
                new Client<DeliveryItem>().Delete(obj, "Removed By DeliveryBuilder");
                DeliveryItems!.Rows.RemoveAt(dItem.Index);
                return false;
            }
        }

        private ImageSource? ConfirmedImage(CoreRow? row)
        {
            // The header always shows the tick. A row shows it only while a delivery item exists
            // for that order item.
            if (row == null)
            {
                return tick;
            }
            else
            {
                if (DeliveryItems == null) return null;
                var oid = row.Get<PurchaseOrderItem, Guid>(c => c.ID);
                var dItem = DeliveryItems!.Rows.FirstOrDefault(r => r.Get<DeliveryItem, Guid>(c => c.OrderItem.ID).Equals(oid));
                if (dItem == null) return null;
                return tick;
            }
        }

        protected override void Reload(Filters<PurchaseOrderItem> criteria, Columns<PurchaseOrderItem> columns, ref SortOrder<PurchaseOrderItem> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            // Limits the grid to items of the current purchase order. With no order set, the
            // filter uses Guid.Empty.
            criteria.Add(Filter<PurchaseOrderItem>.Where(c => c.PurchaseOrder.ID).IsEqualTo(_orderid));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
