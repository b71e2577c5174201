/*
 * Shows the purchase order items of one consignment, optionally narrowed to one parcel. From the
 * grid the user can attach unassigned items, detach items, split a line, assign items to parcels
 * and stamp received dates. Reload adds the consignment and parcel filters before the base load,
 * and SelectItems enables the buttons from the selection and from the unreceived rows. The row
 * menu and the Parcels button both route through AllocateParcels, which edits the grid rows in
 * place and saves. GetParcels is called afresh each time parcel choices are needed, and
 * ConsignmentID and Completed gate adding, editing and deleting.
 */
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Microsoft.Xaml.Behaviors.Core;
using PrivaTor.Panels.PurchaseOrders;
using PRS.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class ConsignmentItemGrid : DynamicDataGrid<PurchaseOrderItem>
    {
        private Button receiveall;
        private Button receiveselected;

        private Button allocateparcels;

        /// <summary>
        /// Reload swaps Empty for FullGuid before filtering, because a filter on Empty would match
        /// items with no consignment, the same set DoAdd offers as candidates.
        /// </summary>
        public Guid ConsignmentID { get; set; } = CoreUtils.FullGuid;
        /// <summary>
        /// Any value other than FullGuid adds a parcel filter in Reload, so the default Empty shows
        /// only items without a parcel, and FullGuid removes the parcel filter entirely.
        /// </summary>
        public Guid ParcelID { get; set; } = Guid.Empty;

        public bool Completed { get; set; }

        /// <summary>
        /// Supplied by the host; when it is null, every parcel lookup here falls back to an empty
        /// array, which hides parcel menu items and keeps the Parcels button disabled.
        /// </summary>
        public Func<CoreTable> GetParcels { get; set; }

        protected override void Init()
        {
            base.Init();

            // Parcel ID and description are requested but not displayed, so each row carries them
            // for the menus to test and for AllocateParcels to overwrite.
            HiddenColumns.Add(x => x.ConsignmentParcel.ID);
            HiddenColumns.Add(x => x.ConsignmentParcel.Description);

            allocateparcels = AddEditButton("Parcels", null, ShowParcelMenu);
            // The three buttons start disabled and are switched on only by SelectItems once a
            // selection has been evaluated.
            allocateparcels.IsEnabled = false;

            receiveall = AddEditButton("Receive All", null, ReceiveAll);
            receiveall.IsEnabled = false;

            receiveselected = AddEditButton("Receive Selected", null, ReceiveSelected);
            receiveselected.IsEnabled = false;

            AddEditButton("Assign Location", null, SupplierPurchaseOrderItemOneToMany.AssignLocation);

            // The row menu is hidden for any row whose ReceivedDate is set, so received lines
            // cannot be split or reassigned from it.
            ActionColumns.Add(new DynamicMenuColumn(
                DoBuildMenu,
                row => (!CoreUtils.IsEmpty(row.Get<PurchaseOrderItem, DateTime>(x => x.ReceivedDate))) ? DynamicMenuStatus.Hidden : DynamicMenuStatus.Normal
            ));
        }

        private void DoBuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row is null)
                return;

            column.AddItem("Split Line", Lucide.split, SplitLine);

            var parcels = GetParcels?.Invoke().ToArray<ConsignmentParcel>() ?? Array.Empty<ConsignmentParcel>();
            if (parcels.Any())
            {
                column.AddSeparator();
                // Parcels whose ID is Empty or FullGuid are left out, so only parcels with some
                // other ID become menu entries.
                foreach (var parcel in parcels.Where(x => x.ID != Guid.Empty && x.ID != CoreUtils.FullGuid))
                {
                    column.AddItem(parcel.Description, null, r => AllocateParcels([r], parcel));
                }
                if (row.Get<PurchaseOrderItem, Guid>(x => x.ConsignmentParcel.ID) != Guid.Empty)
                {
                    column.AddSeparator();
                    // Clearing works by copying a freshly constructed parcel onto the item,
                    // through the same path as assigning one.
                    column.AddItem("Clear Parcel", null, r => AllocateParcels([r], new ConsignmentParcel()));
                }
            }
        }

        private void SplitLine(CoreRow row)
        {
            // Split applies only to rows not yet received.
            if(row is null || !CoreUtils.IsEmpty(row.Get<PurchaseOrderItem, DateTime>(x => x.ReceivedDate)))
                return;

            var id = row.Get<PurchaseOrderItem, Guid>(x => x.ID);

            // Both queries use local columns only and run together, loading the item and every
            // allocation that points at it.
            var query = new MultiQuery();
            query.Add(
                Filter<PurchaseOrderItem>.Where(x => x.ID).IsEqualTo(id),
                Columns.Local<PurchaseOrderItem>()
            );
            query.Add(
                Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ID).IsEqualTo(id),
                Columns.Local<PurchaseOrderItemAllocation>()
            );
            query.Query();

            // If the item is not found, a blank item stands in so the split window can still open.
            var item = query.Get<PurchaseOrderItem>().ToObjects<PurchaseOrderItem>().FirstOrDefault() ?? new PurchaseOrderItem();
            var allocations = query.Get<PurchaseOrderItemAllocation>().ToList<PurchaseOrderItemAllocation>();

            var allocationSplits = CoreUtils.ToList(allocations, allocation => SupplierPurchaseOrderItemSplit.FromAllocation(allocation));

            // The window yields splitQty, the amount kept on the original line, and fills
            // SplitQuantity on each allocation split.
            if (SupplierPurchaseOrderItemSplitWindow.Execute(item.Qty, allocationSplits, out double splitQty))
            {
                var newItem = item.Clone();
                // Clearing the ID makes the clone save as a new record rather than overwrite the
                // original.
                newItem.ID = Guid.Empty;
                newItem.CommitChanges();

                // For example, with Qty 10 and splitQty 4, the new line gets 6 and the original
                // keeps 4.
                newItem.Qty = item.Qty - splitQty;

                item.Qty = splitQty;
                // Each allocation keeps its SplitQuantity, and a new allocation for the same job
                // and requisition item takes the rest; for example, 5 split at 3 leaves 3 on the
                // old allocation and 2 on the new one.
                foreach (var split in allocationSplits)
                {
                    var oldAllocation = allocations.FirstOrDefault(x => x.ID == split.AllocationID);
                    if(oldAllocation is not null)
                    {
                        var newAllocation = new PurchaseOrderItemAllocation();
                        newAllocation.Job.CopyFrom(oldAllocation.Job);
                        newAllocation.JobRequisitionItem.CopyFrom(oldAllocation.JobRequisitionItem);
                        newAllocation.Quantity = oldAllocation.Quantity - split.SplitQuantity;
                        allocations.Add(newAllocation);

                        oldAllocation.Quantity = split.SplitQuantity;
                    }
                }

                // Items are saved before allocations, both under a modal progress window, and the
                // grid is refreshed afterwards.
                Progress.ShowModal("Saving items", progress =>
                {
                    Client.Save([item, newItem], "Split Consignment Line");
                    Client.Save(allocations, "Split Consignment Line");
                });

                Refresh();
            }
        }

        /// <summary>
        /// Always returns false; the work happens later, when a menu command fires.
        /// </summary>
        private bool ShowParcelMenu(Button button, CoreRow[] rows)
        {
            var parcels = (GetParcels?.Invoke())?.ToArray<ConsignmentParcel>() ?? Array.Empty<ConsignmentParcel>();
            if (!parcels.Any())
                return false;

            var contextMenu = new ContextMenu();

            // Clear Allocation is offered when at least one selected row already has a parcel.
            if (rows.Any(r => r.Get<PurchaseOrderItem, Guid>(c => c.ConsignmentParcel.ID) != Guid.Empty))
            {
                contextMenu.Items.Add(new MenuItem() { Header = "Clear Allocation", Command = new ActionCommand(() =>
                {
                    AllocateParcels(rows, new());
                })});
                contextMenu.Items.Add(new Separator());
            }

            foreach (var parcel in parcels.Where(p => p.ID != Guid.Empty && p.ID != CoreUtils.FullGuid))
            {
                contextMenu.Items.Add(new MenuItem() { Header = parcel.Description, Command = new ActionCommand(() =>
                {
                    AllocateParcels(rows, parcel);
                })});
            }

            contextMenu.IsOpen = true;

            return false;
        }

        /// <summary>
        /// The grid row and the saved object get the same parcel ID and description, and
        /// InvalidateRow redraws each row, so the display changes without a reload.
        /// </summary>
        private void AllocateParcels(CoreRow[] rows, ConsignmentParcel parcel)
        {
            var items = new List<PurchaseOrderItem>();

            foreach (var row in rows)
            {
                var item = row.ToObject<PurchaseOrderItem>();
                item.ConsignmentParcel.CopyFrom(parcel);
                items.Add(item);
                row.Set<PurchaseOrderItem, Guid>(x => x.ConsignmentParcel.ID, parcel.ID);
                row.Set<PurchaseOrderItem, string>(x => x.ConsignmentParcel.Description, parcel.Description);
                InvalidateRow(row);
            }

            // The save passes a callback that ignores its result.
            Client.Save(items, "Updated from Consignment Screen", (o, e) => { });
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            options.RecordCount = true;
            options.SelectColumns = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.MultiSelect = true;
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
        }

        protected override void SelectItems(CoreRow[] rows)
        {

            var parcels = GetParcels?.Invoke()?.ToArray<ConsignmentParcel>() ?? Array.Empty<ConsignmentParcel>();

            // Parcels needs both some parcel and an unreceived selected row, Receive Selected
            // needs only the latter, and Receive All looks at every loaded row regardless of the
            // selection.
            allocateparcels.IsEnabled = parcels.Any() && rows != null && rows.Any(r => CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));

            receiveselected.IsEnabled = rows != null && rows.Any(r => CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));
            receiveall.IsEnabled = Data.Rows.Any(r => CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));
            base.SelectItems(rows);
        }

        private bool ReceiveAll(Button sender, CoreRow[] rows)
        {
            var allRows = Data.Rows.Where(r => CoreUtils.IsEmpty(r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate)));

            if(!allRows.Any())
            {
                MessageBox.Show("No Items to Receive");
                return false;
            }

            // One timestamp is taken so every item in the batch gets the same received date.
            var date = DateTime.Now;

            using (new WaitCursor())
            {
                var items = allRows.Select(x => x.ToObject<PurchaseOrderItem>());
                foreach (var item in items)
                {
                    item.ReceivedDate = date;
                }
                new Client<PurchaseOrderItem>().Save(items, "Consignment Items Received");
            }

            return true;
        }
        private bool ReceiveSelected(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return false;
            }

            var date = DateTime.Now;

            using (new WaitCursor())
            {
                // Full items for the selected rows come from LoadItems before the date is stamped
                // and saved.
                var data = LoadItems(rows);

                foreach (var item in data)
                {
                    item.ReceivedDate = date;
                }

                new Client<PurchaseOrderItem>().Save(data, "Consignment Items Received");
            }

            return true;
        }

        protected override void Reload(Filters<PurchaseOrderItem> criteria, Columns<PurchaseOrderItem> columns, ref SortOrder<PurchaseOrderItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The consignment filter is always added, so this grid never lists items from outside
            // the current consignment.
            criteria.Add(Filter<PurchaseOrderItem>.Where(x => x.Consignment.ID).IsEqualTo(ConsignmentID == Guid.Empty ? CoreUtils.FullGuid : ConsignmentID));

            if (ParcelID != CoreUtils.FullGuid)
            {
                criteria.Add(Filter<PurchaseOrderItem>.Where(x => x.ConsignmentParcel.ID).IsEqualTo(ParcelID));
            }
            
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            if (ConsignmentID.Equals(System.Guid.Empty))
            {
                MessageBox.Show("Please select a Requisition first!");
                return;
            }

            if (Completed)
            {
                MessageBox.Show("Cannot Modify a Completed Requisition");
                return;
            }

            // Candidates are items with no consignment and a ReceivedDate equal to
            // DateTime.MinValue, meaning unassigned and not yet received.
            var select = new MultiSelectDialog<PurchaseOrderItem>(
                Filter<PurchaseOrderItem>.Where(x => x.Consignment.ID).IsEqualTo(System.Guid.Empty).And(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue),
                Columns.None<PurchaseOrderItem>().Add(x => x.PurchaseOrder.PONumber).Add(x => x.Product.Code).Add(x => x.Product.Name).Add(x => x.Description).Add(x => x.Qty),
                true
            );
            
            if (select.ShowDialog())
            {
                Progress.Show("Adding Order Items");

                // Required columns plus ID and consignment ID are fetched, so the save carries the
                // key and the field being changed.
                var items = select.Items(Columns.Required<PurchaseOrderItem>().Add(x => x.ID).Add(x => x.Consignment.ID));

                foreach (var item in items)
                {
                    item.Consignment.ID = ConsignmentID;
                }

                Progress.SetMessage("Updating Items");
                new Client<PurchaseOrderItem>().Save(items, "Added to Consignment");

                Refresh();

                Progress.Close();
                // The count shown is the number of items that were re-linked, for example "3 order
                // items added".
                MessageBox.Show(string.Format("{0} order items added", items.Length));
            }
        }
        /// <summary>
        /// Uses the same two gates as DoAdd and CanDeleteItems, but reports them through
        /// MessageWindow and returns false instead of opening the editor.
        /// </summary>
        public override bool EditItems(PurchaseOrderItem[] items, Func<Type, CoreTable> PageDataHandler, bool PreloadPages = false)
        {
            if (ConsignmentID.Equals(System.Guid.Empty))
            {
                MessageWindow.ShowMessage("Please select a Requisition first!", "Invalid Action", null);
                return false;
            }

            if (Completed)
            {
                MessageWindow.ShowMessage("Cannot Modify a Completed Requisition", "Invalid Action", null);
                return false;
            }

            return base.EditItems(items, PageDataHandler, PreloadPages);
        }
        protected override bool CanDeleteItems(params CoreRow[] rows)
        {
            if (ConsignmentID.Equals(System.Guid.Empty))
            {
                MessageBox.Show("Please select a Requisition first!");
                return false;
            }

            if (Completed)
            {
                MessageBox.Show("Cannot Modify a Closed Requisition");
                return false;
            }
            return base.CanDeleteItems(rows);
        }

        /// <summary>
        /// Deleting does not remove records; it clears each item's consignment ID and saves, which
        /// returns the items to the pool that DoAdd offers.
        /// </summary>
        public override void DeleteItems(params CoreRow[] rows)
        {
            using (new WaitCursor())
            {
                var data = LoadItems(rows);
                foreach (var obj in data)
                {
                    obj.Consignment.ID = System.Guid.Empty;
                }
                new Client<PurchaseOrderItem>().Save(data, "Removed from Consignment");
            }
        }
    }
}
