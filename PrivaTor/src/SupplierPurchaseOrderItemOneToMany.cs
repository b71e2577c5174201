/*
 * Edits a purchase order's line items as a child grid. It adds buttons for catalog search,
 * consignments, receiving, billing and stock locations, and row menus for splitting lines and
 * opening digital forms. The Allocations list holds item and allocation pairs in memory. SplitLine
 * adds to it, OnAfterRefresh prunes it, DoValidate checks it, and AfterSave stamps each allocation
 * with its item's ID and saves them together. SelectItems relies on Init having created the
 * receive, bill and assignLocation buttons, because it uses them without null checks. New lines
 * come from supplier products (DoAdd) or product instances (SearchProducts), and editor hooks lock
 * received lines and choose between foreign and local cost.
 */
using PRS.Shared;
using System;
using ObmeLor.Core;
using Selnoto.Classes;
using System.Windows;
using ObmeLor.Clients;
using System.Linq;
using PrivaTor.Panels.PurchaseOrders;
using ObmeLor.DynamicGrid;
using System.Windows.Controls;
using ObmeLor.WPF;
using System.Collections.Generic;
using System.Windows.Media;
using System.Linq.Expressions;
using static ObmeLor.DynamicGrid.DynamicMenuColumn;
using static ObmeLor.DynamicGrid.DynamicImageColumn;
using System.Windows.Controls.Primitives;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class SupplierPurchaseOrderItemOneToMany : DynamicOneToManyGrid<PurchaseOrder, PurchaseOrderItem>
    {
        /// <summary>
        /// Created in Init. UpdateButtonVisibility null-checks each one, so Simplified can be set
        /// before Init has run.
        /// </summary>
        private Button bill;
        private Button catalog;
        private Button createConsignment;
        private Button receive;
        private Button assignLocation;

        private bool _simplified;
        /// <summary>
        /// Setting this collapses (true) or shows (false) the five action buttons that already
        /// exist; Init does not reapply it to buttons it creates later.
        /// </summary>
        public bool Simplified
        {
            get { return _simplified; }
            set
            {
                _simplified = value;
                UpdateButtonVisibility();
            }
        }

        /// <summary>
        /// Pending allocation changes, each paired with the grid item it belongs to. An allocation
        /// for an unsaved item gets that item's ID only in AfterSave, after the item itself is
        /// saved.
        /// </summary>
        public List<Tuple<PurchaseOrderItem, PurchaseOrderItemAllocation>> Allocations { get; private set; } = new();

        /// <summary>
        /// Used by CustomiseEditor to leave the received date editable when every other field of a
        /// received line is locked.
        /// </summary>
        private readonly Column<PurchaseOrderItem> receivedDateColumn = new(x => x.ReceivedDate);

        public SupplierPurchaseOrderItemOneToMany() : base()
        {

            // Loads these properties with each row without showing them. Later code reads them
            // from rows: SelectItems reads BillLine.ID and Consignment.ID, and LoadBillLines reads
            // Product.Code, Product.Name and the TaxCode fields.
            HiddenColumns
                .Add(x => x.ID)
                .Add(x => x.Description)
                .Add(x => x.TaxRate)
                .Add(x => x.ExTax)
                .Add(x => x.Tax)
                .Add(x => x.IncTax)
                .Add(x => x.ReceivedDate)
                .Add(x => x.Qty)
                .Add(x => x.Balance)
                .Add(x => x.PORevision)
                .Add(x => x.DueDate)
                .Add(x => x.SupplierCode)
                .Add(x => x.BillLine.ID)
                .Add(x => x.Consignment.ID)
                .Add(x => x.StockLocation.ID)
               
                .Add(x => x.PurchaseGL.ID)
                .Add(x => x.CostCentre.ID)
              

                .Add(x => x.Product.ID)
                .Add(x => x.Product.Code)
                .Add(x => x.Product.Name)
                .Add(x => x.Style.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxCode.Description)
                .Add(x => x.TaxCode.Rate)
                .Add(x => x.PostedReference);

            // These columns are all replaced with NAMED columns by the Dimensions extension columns. 
            foreach (var c in Selnoto.Classes.Dimensions.AddDimensionsColumns(Columns.None<PurchaseOrderItem>(), x => x.Dimensions))
                HiddenColumns.Add(c);

            // AddToConsignment and EnterBill read the supplier and category IDs. FormsImage and
            // FormsToolTip read the digital form ID. The image fields feed the image column added
            // next.
            HiddenColumns
                .Add(x => x.PurchaseOrder.Supplier.ID)
                .Add(x => x.PurchaseOrder.Category.ID)
                .Add(x => x.Product.DigitalForm.ID)
                .Add(x => x.Product.DigitalForm.Description)
                .Add(x => x.Product.Image.ID)
                .Add(x => x.Product.Image.FileName);

            // Two image columns sit at the start of each row: this one for the product's image,
            // the next for the item's own image.
            ActionColumns.Add(new DynamicImageManagerColumn<PurchaseOrderItem>(this, x => x.Product.Image, true) { Position = DynamicActionColumnPosition.Start });

            HiddenColumns
                .Add(x => x.ItemImage.ID)
                .Add(x => x.ItemImage.FileName);
            ActionColumns.Add(new DynamicImageManagerColumn<PurchaseOrderItem>(this, x => x.ItemImage, true) { Position = DynamicActionColumnPosition.Start });

            // FormCount and OpenForms are read by FormsImage and FormsToolTip to choose the status
            // icon and text.
            HiddenColumns
                .Add(x => x.FormCount)
                .Add(x => x.OpenForms);
            // The end menu is built per row on demand by BuildFormsMenu. The start image column
            // shows the form status, with FormsToolTip supplying its hover text.
            ActionColumns.Add(new DynamicMenuColumn(BuildFormsMenu) { Position = DynamicActionColumnPosition.End });
            ActionColumns.Add(new DynamicImageColumn(FormsImage, null) { Position = DynamicActionColumnPosition.Start, ToolTip = FormsToolTip });
        }

        /// <summary>
        /// Acts only on buttons that exist, so it is harmless before Init. The createConsignment
        /// button can stay null for users without consignment view rights.
        /// </summary>
        private void UpdateButtonVisibility()
        {
            if (Simplified)
            {
                if (catalog != null)
                    catalog.Visibility = Visibility.Collapsed;
                if (createConsignment != null)
                    createConsignment.Visibility = Visibility.Collapsed;
                if (receive != null)
                    receive.Visibility = Visibility.Collapsed;
                if (bill != null)
                    bill.Visibility = Visibility.Collapsed;
                if (assignLocation != null)
                    assignLocation.Visibility = Visibility.Collapsed;
            }
            else
            {
                if (catalog != null)
                    catalog.Visibility = Visibility.Visible;
                if (createConsignment != null)
                    createConsignment.Visibility = Visibility.Visible;
                if (receive != null)
                    receive.Visibility = Visibility.Visible;
                if (bill != null)
                    bill.Visibility = Visibility.Visible;
                if (assignLocation != null)
                    assignLocation.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The consignment, receive and bill buttons start disabled, and SelectItems enables them
        /// to suit the current selection. The Add to Consignment button exists only for users who
        /// can view consignments.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            catalog = AddEditButton("Catalog", Lucide.boxes, SearchProducts);
            if(Security.CanView<Consignment>())
            {
                createConsignment = AddEditButton("Add to Consignment", null, AddToConsignment);
                createConsignment.IsEnabled = false;
            }
            receive = AddEditButton("Receive Items", null, ReceiveItems);
            receive.IsEnabled = false;

            bill = AddEditButton("Enter Bill", null, EnterBill);
            bill.IsEnabled = false;

            assignLocation = AddEditButton("Assign Location", null, AssignLocation);
        }

        /// <summary>
        /// Both layouts show the same twelve columns in the same order. In direct edit mode, linked
        /// records are bound by their ID so they can be edited in the grid. Otherwise the grid
        /// displays codes and the job number.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            if (IsDirectEditMode())
            {
                var columns = new DynamicGridColumns<PurchaseOrderItem>();
                columns.Add(x => x.Description);
                columns.Add(x => x.Product.ID, 100, "Product");
                columns.Add(x => x.Style.ID, 100, "Style");
                columns.Add(x => x.Dimensions.UnitSize, 70, "Size");
                columns.Add(x => x.Job.ID, 70, "Job");
                columns.Add(x => x.Qty, 50);
                columns.Add(x => x.Cost);
                columns.Add(x => x.ExTax);
                columns.Add(x => x.TaxCode.ID, 50, "Tax");
                columns.Add(x => x.CostCentre.ID, 70);
                columns.Add(x => x.PurchaseGL.ID, 70);
                columns.Add(x => x.ReceivedDate, 100);
                return columns;
            }
            else
            {

                var columns = new DynamicGridColumns<PurchaseOrderItem>();
                columns.Add(x => x.Description);
                columns.Add(x => x.Product.Code, 100, "Product");
                columns.Add(x => x.Style.Code, 100, "Style");
                columns.Add(x => x.Dimensions.UnitSize, 70, "Size");
                columns.Add(x => x.Job.JobNumber, 70, "Job");
                columns.Add(x => x.Qty, 50);
                columns.Add(x => x.Cost);
                columns.Add(x => x.ExTax);
                columns.Add(x => x.TaxCode.Code, 50, "Tax");
                columns.Add(x => x.CostCentre.Code, 70);
                columns.Add(x => x.PurchaseGL.Code, 70);
                columns.Add(x => x.ReceivedDate, 100);
                return columns;
            }
        }

        /// <summary>
        /// Direct editing and dropping rows onto the grid are turned on only when the grid is
        /// writable and the user may edit purchase order items. Row filtering is always on.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            if (!ReadOnly && Security.CanEdit<PurchaseOrderItem>())
            {
                options.DirectEdit = true;
                options.DragTarget = true;
            }

            options.FilterRows = true;
        }

        protected override void OnAfterRefresh()
        {
            base.OnAfterRefresh();
            // Drops pending allocations whose item is no longer found in Items, so AfterSave and
            // validation do not act on lines that have left the grid.
            Allocations.RemoveAll(x => !Items.Contains(x.Item1));
        }

        /// <summary>
        /// Flags an item with a pending allocation that has no job requisition item and the same
        /// job as the item. For example, an item on job J1 with such an allocation to J1 fails. The
        /// message is added once per offending item, so two such items add it twice.
        /// </summary>
        protected override void DoValidate(PurchaseOrderItem[] items, List<string> errors)
        {
            base.DoValidate(items, errors);

            foreach (var item in items)
            {
                if (Allocations.Any(x => x.Item1 == item && x.Item2.JobRequisitionItem.ID == Guid.Empty && x.Item2.Job.ID == item.Job.ID))
                    errors.Add("At least one allocation on this purchase order item is invalid due to having the same [Job] as the purchase order item.");
            }
        }

        /// <summary>
        /// Runs after the items are saved, so new items now have IDs. Each pending allocation gets
        /// its item's ID written into Item.ID, and all pending allocations are then saved in one
        /// call.
        /// </summary>
        public override void AfterSave(object item)
        {
            base.AfterSave(item);

            var save = new List<PurchaseOrderItemAllocation>();
            foreach (var poItem in Items)
            {
                // This query is deferred and is enumerated twice, once for the ID update and once
                // by AddRange. Both passes yield the same allocation objects.
                var items = from x in Allocations where x.Item1 == poItem select x.Item2;
                foreach (var poItemAlloc in items)
                {
                    poItemAlloc.Item.ID = poItem.ID;
                }
                save.AddRange(items);
            }

            Client.Save(save, "");
        }

        /// <summary>
        /// Menus are built per row. Split Line needs edit rights, View Consignment needs a linked
        /// consignment, and Digital Forms needs a saved item. The separator before Split Line is
        /// added only for rows with no received date; the item itself is added either way.
        /// </summary>
        private void BuildFormsMenu(DynamicMenuColumn column, CoreRow row)
        {
            if(row is null)
                return;
            
            var purchaseOrderItemID = row.Get<PurchaseOrderItem, Guid>(x => x.ID);

            if (Security.CanEdit<PurchaseOrderItem>())
            {
                if (row.Get<PurchaseOrderItem, DateTime>(x => x.ReceivedDate).IsEmpty()) column.AddSeparator();
                column.AddItem("Split Line", Lucide.split, SplitLine);
            }

            if (row.Get<PurchaseOrderItem, Guid>(x => x.Consignment.ID) != Guid.Empty)
            {
                column.AddSeparator();
                column.AddItem("View Consignment", null, ViewConsignment);
            }

            // Forms are looked up by the item's ID, so unsaved rows, whose ID is empty, get no
            // forms submenu.
            if(purchaseOrderItemID != Guid.Empty)
            {
                column.AddSeparator();
                var forms = column.AddItem("Digital Forms", Lucide.clipboard_list);
                DynamicGridUtils.PopulateFormMenu<PurchaseOrderItemForm, PurchaseOrderItem, PurchaseOrderItemLink>(
                    forms, 
                    purchaseOrderItemID, 
                    row.ToObject<PurchaseOrderItem>, 
                    false
                );
            }
        }

        /// <summary>
        /// Splits one line into two. The window returns the quantity that stays on the original
        /// line, and the remainder goes to a new copy. For example, Qty 10 with 6 kept gives 6 and
        /// 4. Each allocation is split the same way: an allocation of 5 with SplitQuantity 3 keeps
        /// 3 on the original and puts 2 on the copy.
        /// </summary>
        private void SplitLine(CoreRow row)
        {
            if (row is null)
                return;

            var panel = new SupplierPurchaseOrderItemSplitGrid();

            PurchaseOrderItem poi = LoadItem(row);
            // Starts from the allocations already pending in memory for this exact item.
            List<PurchaseOrderItemAllocation> poiAllocs = (from x in this.Allocations where x.Item1 == poi select x.Item2).ToList();
            
            if (poi.ID != Guid.Empty)
            {
                // For a saved item, adds the stored allocations that are not already pending. The
                // NotInList filter excludes pending IDs, so an allocation edited in memory is not
                // loaded twice.
                poiAllocs.AddRange(Client.Query(Filter<PurchaseOrderItemAllocation>.Where(x => x.Item.ID).IsEqualTo(poi.ID)
                    .And(x => x.ID).NotInList((from x in poiAllocs select x.ID).ToArray<Guid>()), 
                Columns.None<PurchaseOrderItemAllocation>()
                    .Add(x => x.ID)
                    .Add(x => x.Job.ID)
                    .Add(x => x.JobRequisitionItem.ID)
                    .Add(x => x.Quantity)
                    .Add(x => x.PostedReference)
                ).ToObjects<PurchaseOrderItemAllocation>());
            }

            var split = new List<SupplierPurchaseOrderItemSplit>(from x in poiAllocs select SupplierPurchaseOrderItemSplit.FromAllocation(x));

            // Continues only if the user confirms the split. itemQty is the quantity left on the
            // original line.
            if (SupplierPurchaseOrderItemSplitWindow.Execute(poi.Qty, split, out double itemQty))
            {
                string originalDescription = poi.Description;

                // The new item copies every linked record and value except the ID and quantity. It
                // therefore becomes a separate line on the same order.
                var poi2 = CreateItem();
                // Copy all information from the source item
                poi2.BillLine.CopyFrom(poi.BillLine);
                poi2.StockLocation.CopyFrom(poi.StockLocation);
                poi2.Consignment.CopyFrom(poi.Consignment);
                poi2.PurchaseGL.CopyFrom(poi.PurchaseGL);
                poi2.CostCentre.CopyFrom(poi.CostCentre);
                poi2.Product.CopyFrom(poi.Product);
                poi2.Style.CopyFrom(poi.Style);
                poi2.Job.CopyFrom(poi.Job);
                poi2.TaxCode.CopyFrom(poi.TaxCode);
                poi2.PurchaseOrder.CopyFrom(poi.PurchaseOrder);
                poi2.Dimensions.CopyFrom(poi.Dimensions, false);

                poi2.PostedReference = poi.PostedReference;
                poi2.TaxRate = poi.TaxRate;
                poi2.ExTax = poi.ExTax;
                poi2.Tax = poi.Tax;
                poi2.IncTax = poi.IncTax;
                poi2.Cost = poi.Cost;
                poi2.Balance = poi.Balance;
                poi2.PORevision = poi.PORevision;
                poi2.DueDate = poi.DueDate;
                poi2.SupplierCode = poi.SupplierCode;

                // Adjust quantity on new and source items
                poi2.Qty = poi.Qty - itemQty;
                // The quantities always sum to the original Qty.
                poi.Qty = itemQty;


                // Adjust all allocations
                foreach (var item in split)
                {
                    // Split rows are matched back to allocations by ID; rows with no matching
                    // allocation are skipped.
                    var alloc = poiAllocs.FirstOrDefault(x => x.ID == item.AllocationID);
                    if (alloc != null)
                    {
                        var copy = new PurchaseOrderItemAllocation();
                        copy.Job.CopyFrom(alloc.Job);
                        copy.JobRequisitionItem.CopyFrom(alloc.JobRequisitionItem);
                        copy.PostedReference = alloc.PostedReference;
                        // The copy takes the part of the allocation that moves to the new line.
                        // The original keeps SplitQuantity.
                        copy.Quantity = alloc.Quantity - item.SplitQuantity;

                        alloc.Quantity = item.SplitQuantity;

                        // An allocation that came from the server query is added to the pending
                        // list here, so AfterSave saves its reduced quantity.
                        if (!Allocations.Any(x => x.Item2 == alloc))
                            Allocations.Add(new(poi, alloc));

                        // The copy has no item ID yet. AfterSave fills it in once the new line has
                        // been saved.
                        Allocations.Add(new(poi2, copy));
                    }
                }

                // The description is set on the copy only after all other fields have been copied.
                poi2.Description = originalDescription;

                // Both lines are saved to the grid before the refresh and DoChanged, so the editor
                // registers the change.
                SaveItem(poi);
                SaveItem(poi2);

                Refresh(false, true);
                DoChanged();
            }
        }

        /// <summary>
        /// Loads the linked consignment with its editor columns and opens it in a consignment
        /// grid's editor. The editor's result is not used here.
        /// </summary>
        private void ViewConsignment(CoreRow row)
        {
            if (row is null)
                return;

            var consignmentID = row.Get<PurchaseOrderItem, Guid>(x => x.Consignment.ID);

            var items = Client.Query(Filter<Consignment>.Where(x => x.ID).IsEqualTo(consignmentID), DynamicGridUtils.LoadEditorColumns(Columns.None<Consignment>())).ToObjects<Consignment>().ToArray();
            var consignments = DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(Consignment));

            consignments.EditItems(items, null, false);
        }

        private FrameworkElement FormsToolTip(DynamicActionColumn arg1, CoreRow arg2)
        {
            // Only display the image when its valid
            if (arg2 is null || arg2.Get<PurchaseOrderItem, Guid>(x => x.Product.DigitalForm.ID, true) == Guid.Empty)
                return null;

            // The text follows the same tests as FormsImage: no forms, any open form, or all forms
            // complete.
            string tip = arg2.Get<PurchaseOrderItem, int>(c => c.FormCount, true) == 0 ? "No forms found for this item" : (arg2.Get<PurchaseOrderItem, int>(c => c.OpenForms, true) > 0 ? "Incomplete forms found" : "All forms completed");
            return string.IsNullOrWhiteSpace(tip) ? null : arg1.TextToolTip(tip);
        }

        /// <summary>
        /// A null row returns the award icon. Otherwise the icon shows form status only when the
        /// product has a digital form. For example, FormCount 3 with OpenForms 0 gives award, while
        /// FormCount 0 or any open form gives the alert icon.
        /// </summary>
        private ImageSource FormsImage(CoreRow arg)
        {
            if (arg is null)
                return Lucide.award;
            
            // Only display the image when its valid
            if (arg.Get<PurchaseOrderItem, Guid>(x => x.Product.DigitalForm.ID, true) == Guid.Empty)
                return null;

            return arg.Get<PurchaseOrderItem, int>(x => x.FormCount, true) == 0
                ? Lucide.circle_alert
                : (arg.Get<PurchaseOrderItem, int>(x => x.OpenForms, true) > 0 ? Lucide.circle_alert : Lucide.award);
        }

        /// <summary>
        /// Needs a selection, and every selected item must already be saved, because the items are
        /// linked by ID. A menu then offers a new or an existing consignment. The button always
        /// returns false, and each menu action refreshes the grid itself after saving.
        /// </summary>
        private bool AddToConsignment(Button sender, CoreRow[] rows)
        {
            if(!rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return false;
            }
            var poItems = LoadItems(rows);
            if(poItems.Any(x => x.ID == Guid.Empty))
            {
                MessageBox.Show("Please save this purchase order first.");
                return false;
            }

            var menu = new ContextMenu();
            menu.AddItem("New Consignment", null, () =>
            {
                var newConsignment = new Consignment();
                // Supplier and category come from the first selected row only.
                newConsignment.Supplier.ID = rows.First().Get<PurchaseOrderItem, Guid>(x => x.PurchaseOrder.Supplier.ID);
                newConsignment.Category.ID = rows.First().Get<PurchaseOrderItem, Guid>(x => x.PurchaseOrder.Category.ID);
                // LoadConsignmentLines supplies the selected rows as the new consignment's lines.
                // Items are linked only if the editor is accepted, which also gives newConsignment
                // its ID.
                if(new DynamicDataGrid<Consignment>().EditItems(new Consignment[] { newConsignment }, LoadConsignmentLines)){
                    foreach (var poItem in poItems)
                        poItem.Consignment.ID = newConsignment.ID;
                    new Client<PurchaseOrderItem>().Save(poItems, "Added to new consignment");

                    Refresh(false, true);
                }
            });
            menu.AddItem("Existing Consignment", null, () =>
            {
                var dlg = new PopupList(typeof(Consignment), Guid.Empty, new string[0], null, null);
                // The picker lists only consignments whose Closed date is DateTime.MinValue.
                dlg.OnDefineFilter += (Type type) =>
                {
                    return Filter<Consignment>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue);
                };
                
                if(dlg.ShowDialog() ?? false)
                {
                    foreach (var poItem in poItems)
                        poItem.Consignment.ID = dlg.ID;
                    new Client<PurchaseOrderItem>().Save(poItems, "Added to existing consignment");

                    Refresh(false, true);
                }
            });
            menu.IsOpen = true;
            return false;
        }

        /// <summary>
        /// Gives the consignment editor the currently selected rows when it asks for purchase order
        /// items, and null for any other type. It reads SelectedRows at the time of the call, not
        /// the rows captured when the button was pressed.
        /// </summary>
        private CoreTable LoadConsignmentLines(Type type)
        {
            if (type == typeof(PurchaseOrderItem))
            {
                var poItems = new CoreTable();
                poItems.LoadColumns(typeof(PurchaseOrderItem));

                poItems.LoadRows(SelectedRows);
                return poItems;
            }
            return null;
        }

        /// <summary>
        /// Opens a new bill for the first row's supplier, dated today, with one line per selected
        /// row. It returns whether the bill editor was accepted.
        /// </summary>
        private static bool EnterBill(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return false;
            }

            var newBill = new Bill();
            newBill.Supplier.ID = rows.First().Get<PurchaseOrderItem, Guid>(x => x.PurchaseOrder.Supplier.ID);
            newBill.BillDate = DateTime.Today;

            var grid = new DynamicDataGrid<Bill>();
            return grid.EditItems(new Bill[] { newBill }, (Type type) => LoadBillLines(type, rows));
        }

        /// <summary>
        /// Builds one bill line per row, whatever type is passed in. The line carries the order
        /// item ID, tax details and amounts. The description joins lines with a newline. For
        /// example, product P1 named Widget with item description Blue gives "P1 : Widget" then
        /// "Blue". Either part is left out when its product or description is empty.
        /// </summary>
        private static CoreTable LoadBillLines(Type type, CoreRow[] rows)
        {
            var billLines = new CoreTable();
            billLines.LoadColumns(typeof(BillLine));

            foreach (var row in rows)
            {
                var newRow = billLines.NewRow(false);
                newRow.Set<BillLine, Guid>(x => x.OrderItem.ID, row.Get<PurchaseOrderItem, Guid>(x => x.ID));
                var descLines = new List<string>();
                if (row.Get<PurchaseOrderItem, Guid>(x => x.Product.ID) != Guid.Empty)
                {
                    descLines.Add($"{row.Get<PurchaseOrderItem, string>(x => x.Product.Code)} : {row.Get<PurchaseOrderItem, string>(x => x.Product.Name)}");
                }
                var itemDescription = row.Get<PurchaseOrderItem, string>(x => x.Description);
                if(!string.IsNullOrEmpty(itemDescription))
                    descLines.Add(itemDescription);

                newRow.Set<BillLine, string>(x => x.Description, string.Join("\n", descLines));
                newRow.Set<BillLine, Guid>(x => x.TaxCode.ID, row.Get<PurchaseOrderItem, Guid>(x => x.TaxCode.ID));
                newRow.Set<BillLine, string>(x => x.TaxCode.Code, row.Get<PurchaseOrderItem, string>(x => x.TaxCode.Code));
                newRow.Set<BillLine, string>(x => x.TaxCode.Description, row.Get<PurchaseOrderItem, string>(x => x.TaxCode.Description));
                newRow.Set<BillLine, double>(x => x.TaxCode.Rate, row.Get<PurchaseOrderItem, double>(x => x.TaxCode.Rate));
                newRow.Set<BillLine, double>(x => x.TaxRate, row.Get<PurchaseOrderItem, double>(x => x.TaxRate));
                newRow.Set<BillLine, double>(x => x.ExTax, row.Get<PurchaseOrderItem, double>(x => x.ExTax));
                newRow.Set<BillLine, double>(x => x.Tax, row.Get<PurchaseOrderItem, double>(x => x.Tax));
                newRow.Set<BillLine, double>(x => x.IncTax, row.Get<PurchaseOrderItem, double>(x => x.IncTax));
                billLines.Rows.Add(newRow);
            }

            return billLines;
        }

        /// <summary>
        /// Toggles each item's received date: an empty date becomes now, and a set date is cleared
        /// to DateTime.MinValue. SelectItems enables the button only when all selected rows share
        /// one state, so the audit message, built from the first item's new date, describes every
        /// item.
        /// </summary>
        private bool ReceiveItems(Button sender, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select a row first");
                return false;
            }

            var now = DateTime.Now;
            using var cursor = new WaitCursor();

            var poItems = LoadItems(rows);

            foreach(var poItem in poItems)
            {
                // Every item newly received gets the same timestamp.
                poItem.ReceivedDate = poItem.ReceivedDate.IsEmpty() ? now : DateTime.MinValue;
            }
            now = poItems.Select(x => x.ReceivedDate).FirstOrDefault();

            new Client<PurchaseOrderItem>().Save(
                poItems,
                now.IsEmpty() ? "Cleared Received Date" : $"Updated Received Date to {now:g}"
            );
            return true;
        }

        /// <summary>
        /// Opens a menu to create a new stock location or pick an existing one. It returns true at
        /// once, while the menu is still open and before any choice is made.
        /// </summary>
        public static bool AssignLocation(Button btn, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row to assign");
                return false;
            }

            ContextMenu contextMenu = new ContextMenu();
            contextMenu.AddItem("Create New Location", null, () =>
            {
                StockLocationGrid locationEditor = new StockLocationGrid();
                StockLocation location = new StockLocation();

                // Assigns the location only if the new-location editor was accepted, which gives
                // it an ID.
                if (locationEditor.EditItems(new StockLocation[] { location }, null, false))
                {
                    AssignLocationToItems(location.ID, rows);
                }
            });
            contextMenu.AddItem("Choose Existing", null, () =>
            {
                PopupList popup = new PopupList(typeof(StockLocation), Guid.Empty, new string[0], null, null);
                if (popup.ShowDialog() ?? false)
                {
                    AssignLocationToItems(popup.ID, rows);
                }
            });
            contextMenu.IsOpen = true;
            return true;
        }

        /// <summary>
        /// Rebuilds each item from its row, sets only the stock location, and saves the batch. This
        /// grid is not refreshed here.
        /// </summary>
        private static void AssignLocationToItems(Guid locationID, CoreRow[] rows)
        {
            List<PurchaseOrderItem> items = new List<PurchaseOrderItem>();
            foreach (var row in rows)
            {
                var item = row.ToObject<PurchaseOrderItem>();
                item.StockLocation.ID = locationID;
                items.Add(item);
            }
            Client.Save(items, "Added stock location from PurchaseOrderItem Grid");
        }

        /// <summary>
        /// A null selection leaves every flag false. An empty array makes both All tests true, so
        /// receive reads "Un-Receive Items" and the buttons follow the write flag; their handlers
        /// then ask for a selection. With one received and one unreceived row, both flags are false
        /// and receive is disabled.
        /// </summary>
        protected override void SelectItems(CoreRow[] rows)
        {
            // Consignment edit rights govern the consignment, receive and bill buttons. Assign
            // Location checks purchase order item rights instead.
            bool write = !ReadOnly && Security.CanEdit<Consignment>();
            bool notReceived = (rows is not null ? rows.All(r => r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate).IsEmpty()) : false);
            bool received = (rows is not null ? rows.All(r => !r.Get<PurchaseOrderItem, DateTime>(c => c.ReceivedDate).IsEmpty()) : false);

            bool hasConsignment = (rows is not null ? rows.Any(r => r.Get<PurchaseOrderItem, Guid>(c => c.Consignment.ID) != Guid.Empty) : false);
            bool hasBillLine = (rows is not null ? rows.Any(r => r.Get<PurchaseOrderItem, Guid>(c => c.BillLine.ID) != Guid.Empty) : false);

            if (createConsignment is not null)
                createConsignment.IsEnabled = !hasConsignment && notReceived && write;
            
            receive.Content = received ? "Un-Receive Items" : "Receive Items";
            receive.IsEnabled = (!hasConsignment && (received || notReceived)) && write;

            bill.IsEnabled = !hasBillLine && write;
            assignLocation.IsEnabled = rows is not null && !ReadOnly && Security.CanEdit<PurchaseOrderItem>();

            base.SelectItems(rows);
        }

        /// <summary>
        /// Lets the user pick product instances and adds a line for the first selected row only.
        /// The line prefers a matching product from this order's supplier (same product, style and
        /// dimensions), taking its cost, foreign price and job. If there is none, it falls back to
        /// the instance's nett cost. It always returns false.
        /// </summary>
        private bool SearchProducts(Button button, CoreRow[] rows)
        {
            var findProduct = Columns.None<ProductInstance>()
                .Add(x => x.ID).Add(x => x.Product.ID)
                .Add(x => x.Product.Code).Add(x => x.Product.Name)
                .Add(x => x.Product.TaxCode.ID).Add(x => x.Product.TaxCode.Code)
                .Add(x => x.Product.TaxCode.Description).Add(x => x.Product.TaxCode.Rate)
                .Add(x => x.Product.PurchaseGL.ID).Add(x => x.Product.PurchaseGL.Code).Add(x => x.Product.PurchaseGL.Description)
                .Add(x => x.Product.CostCentre.ID).Add(x => x.Product.CostCentre.Code).Add(x => x.Product.CostCentre.Description)
                .Add(x => x.Style.ID).Add(x => x.Style.Code).Add(x => x.Style.Description);
            var dlg = new MultiSelectDialog<ProductInstance>(new Filter<ProductInstance>().All(),
                Selnoto.Classes.Dimensions.AddDimensionsColumns(findProduct, x => x.Dimensions)
                .Add(x => x.NettCost),false);

            if (dlg.ShowDialog())
            {
                // New item - All other information will be inferred by the supplier product
                CreateItems(() =>
                {
                    var items = new List<PurchaseOrderItem>();

                    var product = dlg.Data().Rows.FirstOrDefault()?.ToObject<ProductInstance>();
                    
                    if (product is not null)
                    {
                        // At most the first matching supplier product is used.
                        var supplierProduct = new Client<SupplierProduct>()
                            .Query(Dimensions.DimensionEquals(Filter<SupplierProduct>.Where(x => x.Supplier.ID).IsEqualTo(Item.Supplier.ID).And(x => x.Product.ID).IsEqualTo(product.Product.ID).And(x => x.Style.ID).IsEqualTo(product.Style.ID).And(x => x.Dimensions), product.Dimensions),
                            Selnoto.Classes.Dimensions.AddDimensionsColumns(Columns.None<SupplierProduct>()
                                .Add(x => x.ID)
                                .Add(x => x.Product.ID).Add(x => x.Product.Code).Add(x => x.Product.Name)
                                .Add(x => x.Product.TaxCode.ID).Add(x => x.Product.TaxCode.Code).Add(x => x.Product.TaxCode.Description).Add(x => x.Product.TaxCode.Rate)
                                .Add(x => x.Product.PurchaseGL.ID).Add(x => x.Product.PurchaseGL.Code).Add(x => x.Product.PurchaseGL.Description)
                                .Add(x => x.Product.CostCentre.ID).Add(x => x.Product.CostCentre.Code).Add(x => x.Product.CostCentre.Description)
                                .Add(x => x.Style.ID).Add(x => x.Style.Code).Add(x => x.Style.Description)
                                .Add(x => x.Job.ID).Add(x => x.Job.JobNumber).Add(x => x.Job.Name)
                                , x => x.Dimensions)
                                .Add(x => x.CostPrice).Add(x => x.ForeignCurrencyPrice)
                            ).Rows.FirstOrDefault()?.ToObject<SupplierProduct>();

                        if (supplierProduct is not null)
                        {
                            var newItem = CreateItem();
                            newItem.Product.CopyFrom(supplierProduct.Product);
                            newItem.Style.CopyFrom(supplierProduct.Style);
                            newItem.Dimensions.CopyFrom(supplierProduct.Dimensions, false);
                            newItem.ForeignCurrencyCost = supplierProduct.ForeignCurrencyPrice;
                            newItem.Cost = supplierProduct.CostPrice;
                            newItem.CostCentre.CopyFrom(supplierProduct.Product.CostCentre);
                            newItem.PurchaseGL.CopyFrom(supplierProduct.Product.PurchaseGL);
                            newItem.Description = supplierProduct.Product.Name;
                            newItem.Job.CopyFrom(supplierProduct.Job);
                            items.Add(newItem);
                        }
                        else
                        {
                            var newItem = CreateItem();
                            newItem.Product.CopyFrom(product.Product);
                            newItem.Style.CopyFrom(product.Style);
                            newItem.Dimensions.CopyFrom(product.Dimensions, false);
                            newItem.Cost = product.NettCost;
                            newItem.CostCentre.CopyFrom(product.Product.CostCentre);
                            newItem.PurchaseGL.CopyFrom(product.Product.PurchaseGL);
                            newItem.Description = product.Product.Name;
                            items.Add(newItem);
                        }
                    }
                    return items;
                });
            }

            return false;
        }

        /// <summary>
        /// Replaces the default add with a picker limited to this order's supplier. Only the first
        /// selected row becomes a new line.
        /// </summary>
        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            var dlg = new MultiSelectDialog<SupplierProduct>(
                Filter<SupplierProduct>.Where(x => x.Supplier.ID).IsEqualTo(Item.Supplier.ID),
                Selnoto.Classes.Dimensions.AddDimensionsColumns(Columns.None<SupplierProduct>()
                    .Add(x => x.ID)
                    .Add(x => x.Product.ID).Add(x => x.Product.Code).Add(x => x.Product.Name)
                    .Add(x => x.Product.TaxCode.ID).Add(x => x.Product.TaxCode.Code).Add(x => x.Product.TaxCode.Description).Add(x => x.Product.TaxCode.Rate)
                    .Add(x => x.Product.PurchaseGL.ID).Add(x => x.Product.PurchaseGL.Code).Add(x => x.Product.PurchaseGL.Description)
                    .Add(x => x.Product.CostCentre.ID).Add(x => x.Product.CostCentre.Code).Add(x => x.Product.CostCentre.Description)
                    .Add(x => x.Style.ID).Add(x => x.Style.Code).Add(x => x.Style.Description)
                    .Add(x => x.SupplierCode).Add(x => x.SupplierDescription)
                    .Add(x => x.Job.ID).Add(x => x.Job.JobNumber).Add(x => x.Job.Name)
                    , x => x.Dimensions)
                    .Add(x => x.CostPrice).Add(x => x.ForeignCurrencyPrice),
                false
                );

            if (dlg.ShowDialog())
            {
                CreateItems(() =>
                {
                    var items = new List<PurchaseOrderItem>();

                    var supplierProduct = dlg.Data().Rows.FirstOrDefault()?.ToObject<SupplierProduct>();
                    if (supplierProduct is not null)
                    {
                        var newItem = CreateItem();
                        newItem.Product.ID = supplierProduct.Product.ID;
                        newItem.Product.Synchronise(supplierProduct.Product);
                        newItem.Style.ID = supplierProduct.Style.ID;
                        newItem.Style.Synchronise(supplierProduct.Style);
                        newItem.Dimensions.CopyFrom(supplierProduct.Dimensions, false);
                        newItem.ForeignCurrencyCost = supplierProduct.ForeignCurrencyPrice;
                        newItem.Cost = supplierProduct.CostPrice;
                        newItem.CostCentre.CopyFrom(supplierProduct.Product.CostCentre);
                        newItem.PurchaseGL.CopyFrom(supplierProduct.Product.PurchaseGL);
                        newItem.Job.CopyFrom(supplierProduct.Job);
                        // The product name is then overwritten by the supplier description.
                        newItem.Description = supplierProduct.Product.Name;
                        newItem.SupplierCode = supplierProduct.SupplierCode;
                        newItem.Description = supplierProduct.SupplierDescription;
                        items.Add(newItem);
                    }

                    return items;
                });
            }
        }
        
        /// <summary>
        /// Gives the foreign currency cost column the supplier's currency symbol when that column
        /// uses a currency editor.
        /// </summary>
        protected override void ConfigureColumns(DynamicGridColumns columns)
        {
            base.ConfigureColumns(columns);
            var column = columns.FirstOrDefault(x => string.Equals(x.ColumnName, "ForeignCurrencyCost"));
            if (column?.Editor is CurrencyEditor currencyColumn)
            {
                currencyColumn.CurrencySymbol = Item.Supplier.Currency.Symbol;
            }
        }

        protected override void CustomiseEditor(IDynamicEditorForm form, PurchaseOrderItem[] items, DynamicGridColumn column, BaseEditor editor)
        {
            base.CustomiseEditor(form, items, column, editor);
            // If any edited item has been received, every fully editable field except the received
            // date is combined with No. Fields that were already restricted are left as they are.
            if (items.Any(x => x.ReceivedDate != DateTime.MinValue) && !receivedDateColumn.IsEqualTo(column.ColumnName))
            {
                if (editor.Editable == Editable.Yes)
                    editor.Editable = editor.Editable.Combine(Editable.No);
            }
        }

        /// <summary>
        /// Applies only when no edited item is received. Foreign cost is enabled only when every
        /// item's supplier has a currency, and local cost only when none does. A mix disables both.
        /// The currency symbol is taken from the first item.
        /// </summary>
        protected override void DoReconfigureEditors(DynamicEditorGrid grid, PurchaseOrderItem[] items)
        {
            base.DoReconfigureEditors(grid, items);
            if (!items.Any(x => x.ReceivedDate != DateTime.MinValue))
            {
                var costCol = grid.FindEditor("ForeignCurrencyCost") as CurrencyEditorControl;
                if (costCol is not null)
                {
                    costCol.SetEnabled(
                        items.All(x => x.PurchaseOrder.Supplier.Currency.ID != Guid.Empty)
                    );
                    costCol.CurrencySymbol = items.First().PurchaseOrder.Supplier.Currency.Symbol;
                }
                grid.FindEditor("Cost")?.SetEnabled(
                    items.All(x => x.PurchaseOrder.Supplier.Currency.ID == Guid.Empty)
                );
            }
        }

        protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, PurchaseOrderItem[] items, AfterEditorValueChangedArgs args, Dictionary<string, object> changes)
        {
            base.OnAfterEditorValueChanged(grid, items, args, changes);

            // Product, job, style or dimension changes recalculate costs for the current supplier.
            if (args.ColumnName.Equals("Product.ID") || args.ColumnName.Equals("Job.ID") || args.ColumnName.StartsWith("Dimensions.")
                || args.ColumnName.Equals("Style.ID"))
            {
                // Note: Calling this method simply triggers the costs to be refreshed as this method is called after
                //       the "changes" have been applied, to ensure that we are getting the costs for the 
                //       correct product combinations.
                PurchaseOrder.UpdateCosts(items, Item.Supplier.ID, changes, args.ColumnName);
            }
        }

        protected override Dictionary<string, object> EditorValueChanged(IDynamicEditorForm editor, PurchaseOrderItem[] items, string name, object value)
        {
            var result = base.EditorValueChanged(editor, items, name, value);

            // Copies a changed product tax code into the item's own TaxCode.ID through the
            // returned changes. The value is cast directly to Guid.
            if (name.Equals("Product.TaxCode.ID"))
            {
                DynamicGridUtils.UpdateEditorValue(items, nameof(PurchaseOrderItem.TaxCode) + "." + nameof(PurchaseOrderItem.TaxCode.ID), (Guid)value, result);
            }
            return result;
        }
    }
}
