/*
 * Shows the items of one job bill of materials as a detail grid, or every bill-of-materials item
 * of a job when no bill of materials is selected, and lets users turn selected rows into a
 * requisition or purchase order, or scale their quantities. Reload adds MasterDetailFilter to each
 * query. Setting Master re-runs DoReconfigure and refreshes toolbar button visibility. The
 * requisition and purchase-order editors are seeded through loader callbacks that convert the
 * currently selected rows. After a purchase order is saved, its items are queried back and matched
 * to the selected rows, so the matching items can be linked and saved.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;
using Syncfusion.XlsIO;

namespace PrivaTor
{
    public class JobBillOfMaterialsItemGrid : DynamicDataGrid<JobBillOfMaterialsItem>, 
        IMasterDetailControl<JobBillOfMaterials, JobBillOfMaterialsItem>, 
        IMasterDetailControl<JobBillOfMaterials>
    {
        /// <summary>
        /// Read only in DoReconfigure, so a change takes effect on the next reconfiguration, such
        /// as when Master is assigned.
        /// </summary>
        public bool ReorderRows { get; set; } = true;
        
        private JobBillOfMaterials _master;
        
        /// <summary>
        /// Consulted by MasterDetailFilter only while Master is null, to show every item on this
        /// job.
        /// </summary>
        public Job Job { get; set; }

        public JobBillOfMaterials Master
        {
            get => _master;
            // Reconfigure must run so that AddRows follows the new master, and CheckVisibility
            // hides or shows Create Requi to match.
            set
            {
                _master = value;
                Reconfigure();
                CheckVisibility();
            }
        }

        /// <summary>
        /// Returns an empty filter for a null or unsaved (empty ID) master, so nothing loads. With
        /// no master it falls back to Job, and a null Job or a Job with an empty ID also gives an
        /// empty result.
        /// </summary>
        public Filter<JobBillOfMaterialsItem> MasterDetailFilter
        {
            get
            {
                if (Master == null)
                {
                    return Job is null || Job.ID == Guid.Empty
                        ? new Filter<JobBillOfMaterialsItem>().None()
                        : FilterBuilder.IsEqualTo(Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.Job.ID), Job.ID);
                }

                return Master.ID == Guid.Empty
                    ? new Filter<JobBillOfMaterialsItem>().None()
                    : FilterBuilder.IsEqualTo(Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.ID), Master.ID);
            }
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.ExportData = true;
            options.FilterRows = true;
            options.HideDatabaseFilters = true;
            options.MultiSelect = true;
            options.EditRows = true;
            options.DeleteRows = true;
            // Adding is allowed only with a master, because CreateItem needs it to fill the
            // bill-of-materials and job links.
            options.AddRows = Master != null;
            options.ReorderRows = ReorderRows;
        }

        private Button CreateRequiButton;
        private Button ChangeQuantityButton;

        /// <summary>
        /// Relies on Init having created both buttons, since the Master setter also calls this.
        /// </summary>
        private void CheckVisibility()
        {
            CreateRequiButton.Visibility = (Master != null && Security.CanEdit<JobRequisition>()) ? Visibility.Visible : Visibility.Collapsed;
            ChangeQuantityButton.Visibility = Security.CanEdit<JobBillOfMaterialsItem>() ? Visibility.Visible : Visibility.Collapsed;
        }

        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(CreateRequiButton))]
        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(ChangeQuantityButton))]
        protected override void Init()
        {
            base.Init();

            // Loads the dimension columns and the fields read by the requisition and
            // purchase-order builders and by MatchBOMItems as hidden columns, so each row carries
            // them without displaying them.
            foreach (var column in Dimensions.AddDimensionsColumns(Columns.None<JobBillOfMaterialsItem>(), x => x.Dimensions, Dimensions.ColumnsType.Full))
            {
                HiddenColumns.Add(column);
            }

            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Product.Code);
            HiddenColumns.Add(x => x.Product.Name);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Style.Description);
            HiddenColumns.Add(x => x.BillOfMaterials.ID);
            HiddenColumns.Add(x => x.BillOfMaterials.Description);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.PurchaseOrderItem.ID);
            HiddenColumns.Add(x => x.PurchaseOrderItem.PurchaseOrder.PONumber);
            HiddenColumns.Add(x => x.PurchaseOrderItem.ReceivedDate);
            HiddenColumns.Add(x => x.Packet.ID);
            HiddenColumns.Add(x => x.UnitCost);
            
            // Keeps the hidden columns in step with what LoadFromBOMItem reads, including the
            // bill-of-materials description used in its notes.
            foreach (var column in ColumnsForJobRequisitionItemImport())
            {
                HiddenColumns.Add(column);
            }
            
            CreateRequiButton = AddButton("Create Requi", null, CreateRequi);
            AddEditButton("Create PO", null, CreatePO);
            ChangeQuantityButton = AddButton("Change Quantity", null, ChangeQuantity);
            // Runs once here, so the visibility is correct before any master has been assigned.
            CheckVisibility();
        }

        /// <summary>
        /// Opens a requisition editor for the master's job. Its item list is filled by
        /// LoadJobRequiItems from the selected rows, and the result of EditItems is returned to the
        /// button handler.
        /// </summary>
        private bool CreateRequi(Button btn, CoreRow[] rows)
        {
            if (Master == null) return false;
            if (!rows.Any())
            {
                MessageBox.Show("Please select at least one row to add to Requi");
                return false;
            }
            
            var requi = new JobRequisition();
            requi.Job.ID = Master.Job.ID;
            requi.Job.Synchronise(Master.Job);
            requi.Description = "New Requisition";

            var requiGrid = new JobRequisitionGrid();
            requiGrid.OnAfterSave += (_, items) =>
            {
                MessageBox.Show("Success - Job Requisition Raised.");
            };
            return requiGrid.EditItems(new []{ requi }, LoadJobRequiItems);
        }
        
        private bool ChangeQuantity(Button btn, CoreRow[] rows)
        {
            if (!rows.Any())
            {
                MessageWindow.ShowMessage("Please select at least one row to change the quantity of.", "Select Items");
                return false;
            }

            // DefaultQuantityChangePercentage pre-fills the dialog. Cancelling returns false, so
            // nothing is saved.
            var requestDialog = new DoubleEdit("Change Quantity(%)", -100d, 1000d, 2, DefaultQuantityChangePercentage)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            if (requestDialog.ShowDialog() != true)
            {
                return false;
            }

            var quantityChangePercentage = requestDialog.Value;
            // A zero change returns without saving, which avoids a save that would change nothing.
            if (CoreUtils.IsEffectivelyEqual(quantityChangePercentage, 0))
            {
                return false;
            }

            var changedItems = new List<(JobBillOfMaterialsItem Item, string Reason)>();
            foreach (var item in rows.ToObjects<JobBillOfMaterialsItem>())
            {
                var oldQuantity = item.Quantity;
                // Scales by 1 + p/100 and rounds to 2 decimals. For example, 3.333 at 10% gives
                // 3.6663, which rounds to 3.67, and -100% sends any quantity to 0.
                var newQuantity = Math.Round(oldQuantity * (1.0d + quantityChangePercentage / 100.0d), 2);
                item.Quantity = newQuantity;
                changedItems.Add((item, $"Quantity changed by {quantityChangePercentage:F2}%, from {oldQuantity:F2} -> {newQuantity:F2}"));
            }

            Progress.Show("Updating Quantities");
            try
            {
                var client = new Client<JobBillOfMaterialsItem>();
                // Items with the same old and new quantity produce the same reason text. Each
                // distinct reason is saved in one call, with that text as the audit note. For
                // example, two items going from 5.00 to 5.50 are saved together.
                foreach (var group in changedItems.GroupBy(x => x.Reason))
                {
                    client.Save(group.Select(x => x.Item), group.Key);
                }
            }
            finally
            {
                // Closing in finally means a failed save does not leave the progress window open.
                Progress.Close();
            }
            MessageWindow.ShowMessage($"Quantity changed by {quantityChangePercentage:F2}% on {changedItems.Count} item(s).", "Success");
            return true;
        }

        private const double DefaultQuantityChangePercentage = 10d;
        
        /// <summary>
        /// Loader callback for the requisition editor. It answers only for JobRequisitionItem and
        /// only while a master exists, returning null otherwise. It builds one requisition item per
        /// selected row, attached to the master's job.
        /// </summary>
        private CoreTable LoadJobRequiItems(Type arg)
        {
            if (Master == null || arg != typeof(JobRequisitionItem))
                return null;

            var coretable = new CoreTable();
            coretable.LoadColumns(typeof(JobRequisitionItem));
            var items = new List<JobRequisitionItem>();

            foreach (var bomitem in base.SelectedRows.ToObjects<JobBillOfMaterialsItem>())
            {
                items.Add(LoadFromBOMItem(bomitem, Master.Job));
            }

            coretable.LoadRows(items);

            return coretable;
        }

        /// <summary>
        /// Public and static so other screens can load exactly the fields LoadFromBOMItem needs.
        /// </summary>
        public static Columns<JobBillOfMaterialsItem> ColumnsForJobRequisitionItemImport() =>
            Dimensions.AddDimensionsColumns(
                    Columns.None<JobBillOfMaterialsItem>()
                        .Add(x => x.Quantity)
                        .Add(x => x.UnitCost)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Product.Code)
                        .Add(x => x.Product.Name)
                        .Add(x => x.Style.ID)
                        .Add(x => x.Style.Code)
                        .Add(x => x.Style.Description)
                        .Add(x => x.Supplier.ID)
                        .Add(x => x.Supplier.Code)
                        .Add(x => x.Supplier.Name),
                    x => x.Dimensions,
                    Dimensions.ColumnsType.Full
                )
                .Add(x => x.BillOfMaterials.Description);
        

        /// <summary>
        /// Copies quantity, cost, product, style, supplier and dimensions from the
        /// bill-of-materials item, then links the supplied job.
        /// </summary>
        public static JobRequisitionItem LoadFromBOMItem(JobBillOfMaterialsItem bomItem, IEntityLink<Job> job)
        {
            var item = new JobRequisitionItem {Qty = bomItem.Quantity, UnitCost = bomItem.UnitCost};
            item.Product.ID = bomItem.Product.ID;
            item.Product.Code = bomItem.Product.Code;
            item.Product.Name = bomItem.Product.Name;

            item.Style.ID = bomItem.Style.ID;
            item.Style.Code = bomItem.Style.Code;
            item.Style.Description = bomItem.Style.Description;

            item.Supplier.ID = bomItem.Supplier.ID;
            item.Supplier.Code = bomItem.Supplier.Code;
            item.Supplier.Name = bomItem.Supplier.Name;

            item.Dimensions.CopyFrom(bomItem.Dimensions);
            
            item.Job.CopyFrom(job);

            // Override Supplier via BOM
            item.Supplier.ID = bomItem.Supplier.ID;
            
            // The time uses a 12-hour clock with a one-letter AM/PM marker, and the note names the
            // current employee.
            item.Notes = "Create from BOM " + bomItem.BillOfMaterials.Description + " on " + DateTime.Now.ToString("hh:mm t dd-MMM-yy") + " by " + App.EmployeeName;
            
            return item;
        }
        
        
        public event DataModelUpdateEvent OnUpdateDataModel;

        protected override void DoAdd(bool openEditorOnDirectEdit = false)
        {
            // Rejects a missing master, an unsaved master and a master whose ID equals
            // CoreUtils.FullGuid. The base add is always called with false, whatever argument is
            // passed.
            if(Master is null || Master.ID == Guid.Empty || Master.ID == CoreUtils.FullGuid)
            {
                MessageWindow.ShowMessage("Please select a bill of materials to cancel.", "Select BOM");
                return;
            }
            
            base.DoAdd(false);
        }

        public override JobBillOfMaterialsItem CreateItem()
        {
            var item = base.CreateItem();
            // Without a master, the new item keeps only its defaults and no links.
            if(Master != null)
            {
                item.BillOfMaterials.ID = Master.ID;
                item.BillOfMaterials.Synchronise(Master);
                item.Job.ID = Master.Job.ID;
                item.Job.Synchronise(Master.Job);
            }
            // New items start with a quantity of 1.
            item.Quantity = 1;
            return item;
        }

        protected override void Reload(Filters<JobBillOfMaterialsItem> criteria, Columns<JobBillOfMaterialsItem> columns, ref SortOrder<JobBillOfMaterialsItem> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            // Adding the master filter here means every refresh is limited to the current master
            // or job.
            criteria.Add(MasterDetailFilter);
            base.Reload(criteria, columns, ref sort, token, action);
        }
        
        protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, JobBillOfMaterialsItem[] items,
            AfterEditorValueChangedArgs args, Dictionary<string, object> changes)
        {
            base.OnAfterEditorValueChanged(grid, items, args, changes);
            // Costs are recalculated only when the product, style or supplier ID changes, or when
            // any dimension changes, either as the whole Dimensions column or a
            // "Dimensions."-prefixed sub-column.
            if (args.ColumnName.Equals(nameof(JobBillOfMaterialsItem.Product) + "." + nameof(JobBillOfMaterialsItem.Product.ID))
                || args.ColumnName.Equals(nameof(JobBillOfMaterialsItem.Dimensions))
                || args.ColumnName.StartsWith(nameof(JobBillOfMaterialsItem.Dimensions) + ".")
                || args.ColumnName.Equals(nameof(JobBillOfMaterialsItem.Style) + "." + nameof(JobBillOfMaterialsItem.Style.ID))
                || args.ColumnName.Equals(nameof(JobBillOfMaterialsItem.Supplier) + "." + nameof(JobBillOfMaterialsItem.Supplier.ID)))
            {
                JobBillOfMaterialsItem.UpdateCosts(items, changes);
            }
        }
        
        private bool CreatePO(Button btn, CoreRow[] rows)
        {
            // Available rows
            if (!rows.Any())
            {
                MessageWindow.ShowMessage("Please select at least one row to add to PO.", "Select items");
                return false;
            }

            // Create PO instance
            PurchaseOrder po = new PurchaseOrder
            {
                Description = "Created from Job BOM Review Screen" + Environment.NewLine,
                RaisedBy = {ID = App.EmployeeID}
            };
            
            // Open Editor
            var supplierEditor = new SupplierPurchaseOrders();
            // After the editor saves, PurchaseOrderOnSave links the selected rows to the new
            // purchase-order items. Only then is the PO number of the captured po shown.
            supplierEditor.OnAfterSave += (IDynamicEditorForm form, BaseObject[] items) =>
            {
                PurchaseOrderOnSave(form, items.Cast<PurchaseOrder>().ToArray());
                MessageBox.Show("Success - New Purchase Order Created (" + po.PONumber + ")");
            };
            // LoadPurchaseOrderItems seeds the editor with one purchase-order item per selected
            // row.
            return supplierEditor.EditItems(new []{ po }, LoadPurchaseOrderItems);
        }

        private void PurchaseOrderOnSave(IDynamicEditorForm form, PurchaseOrder[] items)
        {
            Progress.Show("Working");
            
            // Only the first saved order is used, and its items are queried back from the server
            // to get their IDs.
            var poID = items[0].ID;
            var client = new Client<PurchaseOrderItem>();
            var coreTable = client.Query(
                            Filter<PurchaseOrderItem>.Where(x => x.PurchaseOrder.ID).IsEqualTo(poID), 
                            Columns.None<PurchaseOrderItem>()
                                .Add(x => x.ID)
                                .Add(x => x.Product.ID)
                                .Add(x => x.Qty)
                                .Add(x => x.Dimensions.UnitSize)
                                .Add(x => x.Dimensions.Value)
                                .Add(x => x.Style.ID)
                                .Add(x => x.Job.ID)
                                .Add(x => x.DueDate));

            // An order with no items skips matching and saving, so the grid is left unchanged.
            if (coreTable.Rows.Any())
            {
                var poItems = new List<PurchaseOrderItem>();
                AddPOItems(coreTable, poItems);
                
                var bomItems = new List<JobBillOfMaterialsItem>();
                // The items are compared against the grid's current selection, not against the
                // rows passed to CreatePO.
                MatchBOMItems(poItems, bomItems);

                // Saving and refreshing happen only when at least one selected row matched.
                if (bomItems.Count > 0)
                {
                    SaveAndRefreshScreen(bomItems);
                }
            }
            Progress.Close();
        }

        private void SaveAndRefreshScreen(List<JobBillOfMaterialsItem> bomItems)
        {
            var client = new Client<JobBillOfMaterialsItem>();
            client.Save(bomItems, "Updated on Create Purchase Order from BOM Dashboard");

            // Refresh is queued through the dispatcher so that it runs on the grid's UI thread.
            Dispatcher.BeginInvoke(() =>
            {
                Refresh();
            });
        }
        
        /// <summary>
        /// Converts each queried row into a PurchaseOrderItem and appends it to the caller's list.
        /// </summary>
        private List<PurchaseOrderItem> AddPOItems(CoreTable table, List<PurchaseOrderItem> poItems)
        {
            foreach (var row in table.Rows)
            {
                var poItem = row.ToObject<PurchaseOrderItem>();
                poItems.Add(poItem);
            }
            
            return poItems;
        }
        
        /// <summary>
        /// A selected row matches a purchase-order item when product, style and job IDs are equal,
        /// the dimensions are equal, and the quantities are equal within
        /// CoreUtils.IsEffectivelyEqual. The tolerance lets doubles copied from Quantity into Qty
        /// still compare as equal.
        /// </summary>
        private List<JobBillOfMaterialsItem> MatchBOMItems(List<PurchaseOrderItem> poItems, List<JobBillOfMaterialsItem> bomItems)
        {
            foreach (var selectedRow in SelectedRows)
            {
                // Update row with Purchase order item id
                var bomItem = selectedRow.ToObject<JobBillOfMaterialsItem>();

                foreach (var poItem in poItems)
                {
                    if (bomItem.Product.ID == poItem.Product.ID &&
                        bomItem.Dimensions.Equals(poItem.Dimensions) &&
                        bomItem.Style.ID == poItem.Style.ID &&
                        CoreUtils.IsEffectivelyEqual(bomItem.Quantity, poItem.Qty) &&
                        bomItem.Job.ID == poItem.Job.ID
                    )

                    {
                        // Records the link and due date on the bill-of-materials item, so the save
                        // in SaveAndRefreshScreen stores them.
                        bomItem.PurchaseOrderItem.ID = poItem.ID;
                        bomItem.PurchaseOrderItem.DueDate = poItem.DueDate;
                        bomItems.Add(bomItem);
                    }
                }
            }
            
            return bomItems;
        }
        
        /// <summary>
        /// Builds one purchase-order item per selected row, carrying over product, style,
        /// dimensions, job and unit cost. The description is the product name followed by the
        /// dimensions in brackets.
        /// </summary>
        private CoreTable LoadPurchaseOrderItems(Type arg)
        {
            Progress.Show("Working");
            
            var coretable = new CoreTable();
            coretable.LoadColumns(typeof(PurchaseOrderItem));
            var items = new List<PurchaseOrderItem>();

            foreach (var row in SelectedRows)
            {
                var bomItem = row.ToObject<JobBillOfMaterialsItem>();
                var poItem = new PurchaseOrderItem();
                poItem.Product.ID = bomItem.Product.ID;
                poItem.Product.Code = bomItem.Product.Code;
                poItem.Product.Name = bomItem.Product.Name;
                poItem.Qty = bomItem.Quantity;
                poItem.Dimensions.CopyFrom(bomItem.Dimensions);
                poItem.Dimensions.Value = bomItem.Dimensions.Value;
                poItem.Style.ID = bomItem.Style.ID;
                poItem.Style.Code = bomItem.Style.Code;
                poItem.Style.Description = bomItem.Style.Description;
                poItem.Dimensions.UnitSize = bomItem.Dimensions.UnitSize;
                // The dimensions are formatted through their own string conversion.
                poItem.Description = bomItem.Product.Name + " (" + bomItem.Dimensions + ")";
                poItem.Cost = bomItem.UnitCost;
                poItem.Job.ID = bomItem.Job.ID;
                items.Add(poItem);
            }

            coretable.LoadRows(items);
            // The progress window opened at the start is closed before the table is returned to
            // the editor.
            Progress.Close();
            return coretable;
        }
    }
}
