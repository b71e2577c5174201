/*
 * Shows the shipments, labelled racks, that are linked to one delivery as a detail grid, and moves
 * shipments and their delivery items onto or off that delivery. Loads are narrowed by
 * MasterDetailFilter, so rows appear only once Master has a saved ID. Adding and removing both
 * stop when there is no delivery with an ID or when its Completed value is not empty, and removing
 * also stops when no row is selected. Adding runs the item query and both saves inside a modal
 * progress callback. Removing works row by row between Progress.Show and Progress.Close. Both end
 * with DoChanged.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.Linq;
using System;
using System.Windows;
using WPF = ObmeLor.WPF;

namespace PrivaTor
{
    using DataGrid = DynamicDataGrid<Shipment>;
    using Parent = Delivery;

    class DeliveryRackList : DataGrid, IMasterDetailControl<Parent, Shipment>
    {
        public Parent Master { get; set; }
        
        public Filter<Shipment> MasterDetailFilter
        {
            get
            {
                // A missing or unsaved master uses the None filter, because filtering on
                // Guid.Empty would match shipments that have been unlinked.
                if (Master != null && Master.ID != Guid.Empty)
                    return Filter<Shipment>.Where(x => x.Delivery.ID).IsEqualTo(Master.ID);
                else
                    return new Filter<Shipment>().None();
            }
        }

        public DeliveryRackList() : base()
        {
            HiddenColumns.Add(x => x.Delivery.ID);
            ColumnsTag = "DeliveryRack";
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.SelectColumns = true;
        }
                
        protected override DynamicGridColumns LoadColumns()
        {
            var result = new DynamicGridColumns<Shipment>();

            result.Add(x => x.Code, 40, "Rack", alignment: Alignment.MiddleRight);
            result.Add(x => x.Description, 0, "Description");
            result.Add(x => x.ItemCount, 25, "#", alignment: Alignment.MiddleRight);

            return result;
        }
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Delivery First");
                return;
            }

            if (!CoreUtils.IsEmpty(Master.Completed))
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return;
            }

            // Only shipments without a valid delivery link are offered; the dialog data carries ID
            // and Delivery.ID, which are changed and saved below.
            var dialog = new MultiSelectDialog<Shipment>(Filter<Shipment>.Where(x => x.Delivery).NotLinkValid(), 
                Columns.Required<Shipment>().Add(x=>x.ID).Add(x=>x.Delivery.ID));

            if (dialog.ShowDialog())
            {
                // Master is copied to a local so the progress callback works with the delivery
                // that was current when the dialog closed, even if Master is reassigned meanwhile.
                var master = Master;
                var shipments = dialog.Data().ToArray<Shipment>();

                // The FullGuid test starts the Or chain; for racks R1 and R2 the filter reads ID =
                // FullGuid or Shipment.ID = R1 or Shipment.ID = R2.
                var deliveryItemFilter = Filter<DeliveryItem>.Where(x => x.ID).IsEqualTo(CoreUtils.FullGuid);
                foreach (var shipment in shipments)
                {
                    deliveryItemFilter = deliveryItemFilter.Or(x => x.Shipment.ID).IsEqualTo(shipment.ID);
                    shipment.Delivery.ID = master.ID;

                    // The shipment's own delivery link is synchronised with the master as well as
                    // given its ID, just as each delivery item's link is below.
                    shipment.Delivery.Synchronise(master);
                }

                // The query and both saves run inside the ShowModal callback, which reports each
                // stage; DoChanged runs after the ShowModal call.
                WPF.Progress.ShowModal("Adding Racks to Delivery", (progress) =>
                {
                    progress.Report("Loading rack items...");
                    // Reads the required columns plus Delivery.ID, which is what the relink needs.
                    var deliveryItems = new Client<DeliveryItem>().Query(deliveryItemFilter, 
                        Columns.Required<DeliveryItem>().Add(x => x.Delivery.ID)).ToArray<DeliveryItem>();

                    foreach (var deliveryItem in deliveryItems)
                    {
                        deliveryItem.Delivery.ID = master.ID;
                        deliveryItem.Delivery.Synchronise(master);
                    }

                    // Items are saved before shipments, and the message counts come from the array
                    // lengths; with 3 items and 2 racks the messages read Saving 3 rack item(s)...
                    // and then Saving 2 rack(s)...
                    progress.Report($"Saving {deliveryItems.Length} rack item(s)...");
                    new Client<DeliveryItem>().Save(deliveryItems, "Added to Delivery");

                    progress.Report($"Saving {shipments.Length} rack(s)...");
                    new Client<Shipment>().Save(shipments, "Added to Delivery");
                });

                DoChanged();
            }
        }

        public override void DeleteItems(params CoreRow[] rows)
        {
            // Removal checks for a delivery first, so Master.Completed below is only read once
            // Master is known to be set.
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Delivery First");
                return;
            }

            if (rows == null || !rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return;
            }

            if (!CoreUtils.IsEmpty(Master.Completed))
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return;
            }

            WPF.Progress.Show("Removing Items from Delivery");

            DeliveryItem[] items = Array.Empty<DeliveryItem>();

            foreach (var row in rows)
            {
                // The row's ID is the shipment ID; it drives both the item query and the fresh
                // load of the shipment.
                Guid rackID = row.Get<Shipment, Guid>(x => x.ID, true);

                // items is reassigned on each pass and holds only the current rack's delivery
                // items.
                items = new Client<DeliveryItem>().Query(Filter<DeliveryItem>.Where(x => x.Shipment.ID).IsEqualTo(rackID),
                    Columns.Required<DeliveryItem>().Add(x => x.Delivery.ID).Add(x => x.ID)).ToArray<DeliveryItem>();
                                    
                var rack = new Client<Shipment>().Load(Filter<Shipment>.Where(x => x.ID).IsEqualTo(rackID)).FirstOrDefault();

                if (rack != null)
                {
                    // Clearing the ID to Guid.Empty detaches the shipment; its items are detached
                    // the same way below.
                    rack.Delivery.ID = Guid.Empty;
                    new Client<Shipment>().Save(rack, "Removed from Delivery");
                }

                if (items.Any())
                {
                    foreach (var item in items)
                        item.Delivery.ID = Guid.Empty;

                    new Client<DeliveryItem>().Save(items, "Removed From Delivery");
                }
            }

            DoChanged();
            WPF.Progress.Close();
        }

        protected override void Reload(Filters<Shipment> criteria, Columns<Shipment> columns, ref SortOrder<Shipment> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adds the master filter to the base criteria so each load is limited to the current
            // delivery's shipments.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
