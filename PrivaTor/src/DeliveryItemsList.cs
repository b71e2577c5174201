/*
 * Shows the items of one Delivery as a detail grid under a selected master delivery, and moves
 * items onto or off that delivery in bulk. Every reload adds MasterDetailFilter, so the grid only
 * ever queries items whose Delivery link matches Master. AddRack and AddRequi let the user pick
 * shipments or picking lists, point them and all their existing delivery items at Master, and save
 * both sets. RemoveItems reverses this for the shipment or picking list of the first selected row.
 * All three first check that Master is set, saved and not completed, and show a message box
 * instead of acting otherwise.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;

using Selnoto.Classes;
using System.Windows.Controls;
using System.Windows;
using System.Threading;

namespace PrivaTor
{
    /// <summary>
    /// Delivery is the master type and DeliveryItem the detail type; the grid's content depends
    /// entirely on which Master is assigned.
    /// </summary>
    public class DeliveryItemsList : DynamicDataGrid<DeliveryItem>, IMasterDetailControl<Delivery, DeliveryItem>
    {
        /// <summary>
        /// A null or unsaved Master gives an empty grid rather than an unfiltered one.
        /// </summary>
        public Delivery Master { get; set; }

        public Filter<DeliveryItem> MasterDetailFilter
        {
            get
            {
                // An empty ID means the master has not been saved, so no item can belong to it
                // yet; None() returns no rows instead of every item in the database.
                if (Master is null || Master.ID == Guid.Empty) return new Filter<DeliveryItem>().None();
                return (Filter<DeliveryItem>.Where(x => x.Delivery.ID).IsEqualTo(Master.ID));
            }
        }

        public DeliveryItemsList()
        {
            // Link and code columns stay out of the default view; SelectColumns below still lets
            // the user show them.
            HiddenColumns.Add(x => x.Shipment.ID);
            HiddenColumns.Add(x => x.ShipmentCode);
            HiddenColumns.Add(x => x.PickingList.ID);
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
        }

        private bool AddRack(Button arg1, CoreRow[] arg2)
        {
            // The null-conditional folds a null Master and an unsaved Master into the same
            // rejection.
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Delivery First");
                return false;
            }

            // Any non-empty Completed value means the delivery is finished, and nothing may be
            // added to it.
            if (!Master.Completed.IsEmpty())
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return false;
            }

            // The choice of shipments is narrowed by CoreUtils.NotLinkValid applied to each
            // shipment's Delivery link.
            var seldlg = new MultiSelectDialog<Shipment>(CoreUtils.NotLinkValid(Filter<Shipment>.Where(x => x.Delivery)), null);

            if (seldlg.ShowDialog())
            {
                Progress.Show("Adding Rack Items to Delivery");
                var racks = seldlg.Items();
                // Seeds the filter with one ID condition so each rack can be chained on with Or;
                // with racks A and B it becomes ID = FullGuid OR Shipment.ID = A OR Shipment.ID =
                // B.
                var filter = FilterBuilder.IsEqualTo<DeliveryItem, Guid>(Filter<DeliveryItem>.Where(x => x.ID), CoreUtils.FullGuid);
                foreach (var rack in racks)
                {
                    filter = FilterBuilder.IsEqualTo<DeliveryItem, Guid>(filter.Or(x => x.Shipment.ID), rack.ID);
                    // Only changes the rack in memory; it is saved along with the others after the
                    // items.
                    rack.Delivery.ID = Master.ID;
                }
                // One load fetches the items of every chosen rack at once through the combined Or
                // filter.
                var items = new Client<DeliveryItem>().Load(filter);
                foreach (var item in items)
                {
                    item.Delivery.ID = Master.ID;
                }
                // Items are saved before their shipments, each with an audit note.
                new Client<DeliveryItem>().Save(items, "Added to Delivery");
                new Client<Shipment>().Save(racks, "Added to Delivery");
                Progress.Close();
                return true;
            }
            return false;
        }

        private bool AddRequi(Button arg1, CoreRow[] arg2)
        {
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty)
            {
                MessageBox.Show("Please select a Delivery First");
                return false;
            }

            if (!Master.Completed.IsEmpty())
            {
                MessageBox.Show("You cannot modify a completed delivery!");
                return false;
            }

            // Offers picking lists of the master's job whose Archived date equals
            // DateTime.MinValue, narrowed further by NotLinkValid on their Delivery link.
            var seldlg = new MultiSelectDialog<PickingList>(CoreUtils.NotLinkValid(FilterBuilder.IsEqualTo<PickingList, DateTime>(FilterBuilder.IsEqualTo<PickingList, Guid>(Filter<PickingList>.Where(x => x.Job.ID), Master.Job.ID).And(x => x.Archived), DateTime.MinValue).And(x => x.Delivery)), null);

            if (seldlg.ShowDialog())
            {
                Progress.Show("Adding Requisition Items to Delivery");
                var requis = seldlg.Items();
                // Same Or-chain as in AddRack, this time matching items by PickingList.ID.
                var filter = FilterBuilder.IsEqualTo<DeliveryItem, Guid>(Filter<DeliveryItem>.Where(x => x.ID), CoreUtils.FullGuid);
                foreach (var requi in requis)
                {
                    filter = FilterBuilder.IsEqualTo<DeliveryItem, Guid>(filter.Or(x => x.PickingList.ID), requi.ID);
                    requi.Delivery.ID = Master.ID;
                    // Unlike AddRack, the link is also synchronised with Master, not just given
                    // its ID.
                    requi.Delivery.Synchronise(Master);
                }
                var items = new Client<DeliveryItem>().Load(filter);
                foreach (var item in items)
                {
                    item.Delivery.ID = Master.ID;
                    // Items get the same ID-plus-synchronise treatment as their picking lists.
                    item.Delivery.Synchronise(Master);
                }
                new Client<DeliveryItem>().Save(items, "Added to Delivery");
                new Client<PickingList>().Save(requis, "Added to Delivery");
                Progress.Close();
                return true;
            }
            return false;
        }

        private bool RemoveItems(Button button, CoreRow[] rows)
        {
            if ((Master?.ID ?? Guid.Empty) == Guid.Empty) {
                MessageBox.Show("Please select a delivery first");
                return false;
            }
            
            // The removal target is read from the first row, so at least one row must be selected.
            if (rows is null || !rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return false;
            }
            
            if (!Master.Completed.IsEmpty()) {
                MessageBox.Show("You cannot modify a completed delivery!");
                return false;
            }

            // Stays false if the first row has neither a picking list nor a shipment link, or no
            // items are found for it.
            bool removed = false;

            Progress.Show("Removing Items from Delivery");

            DeliveryItem[] items = new DeliveryItem[]{};
            
            // Only the first selected row decides what is removed, and its picking list link takes
            // precedence over its shipment link; a null link ID counts as empty.
            var requiid = CoreUtils.EntityLinkID<DeliveryItem, PickingListLink>(rows.First(), x => x.PickingList) ?? Guid.Empty;
            if (requiid != Guid.Empty) {
                // Loads every item of that picking list, not just the selected rows, so the whole
                // list leaves the delivery.
                items = new Client<DeliveryItem>().Load(FilterBuilder.IsEqualTo(Filter<DeliveryItem>.Where(x => x.PickingList.ID), requiid));
                var delivery = new Client<PickingList>().Load(FilterBuilder.IsEqualTo(Filter<PickingList>.Where(x => x.ID), requiid)).FirstOrDefault();
                if (delivery is not null) {
                    // Clears the picking list's own Delivery link so it can be chosen again later.
                    delivery.Delivery.ID = Guid.Empty;
                    new Client<PickingList>().Save(delivery, "Removed from Delivery");
                }
            }
            else {
                var shipid = CoreUtils.EntityLinkID<DeliveryItem, ShipmentLink>(rows.First(), x => x.Shipment) ?? Guid.Empty;
                if (shipid != Guid.Empty) {
                    // Same approach for a shipment: all of its items are loaded, and the shipment
                    // itself is detached.
                    items = new Client<DeliveryItem>().Load(FilterBuilder.IsEqualTo(Filter<DeliveryItem>.Where(x => x.Shipment.ID), shipid));
                    var shipment = new Client<Shipment>().Load(FilterBuilder.IsEqualTo(Filter<Shipment>.Where(x => x.ID), shipid)).FirstOrDefault();
                    if (shipment is not null) {
                        shipment.Delivery.ID = Guid.Empty;
                        new Client<Shipment>().Save(shipment, "Removed from Delivery");
                    }
                }
            }
            
            if(items.Any())
            {
                foreach(var item in items)
                {
                    // An empty Delivery ID detaches each item; the items remain in the database.
                    item.Delivery.ID = Guid.Empty;
                }
                new Client<DeliveryItem>().Save(items, "Removed From Delivery");
                removed = true;
            }

            Progress.Close();

            return removed;
        }

        protected override void Reload(Filters<DeliveryItem> criteria, Columns<DeliveryItem> columns, ref SortOrder<DeliveryItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Added on every reload so the grid cannot show items from other deliveries, whatever
            // filters the user picks.
            criteria.Add(MasterDetailFilter);

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
