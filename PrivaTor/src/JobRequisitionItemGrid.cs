/*
 * Lists job requisition items, either for one selected requisition or for every requisition of a
 * job, depending on ShowAllForJob. Setting Master reconfigures the grid so that adding rows
 * follows whether a requisition is present. Every reload adds MasterDetailFilter and forces a sort
 * on requisition number. Three edit buttons turn the selected rows into other records: items
 * imported from a chosen bill of materials, a purchase order with its items and allocations, or a
 * picking list for the quantity still unpicked. Stock, order, treatment, allocation, pick and
 * issue quantities are shown as numeric action columns that are grouped and tinted by a nested UI
 * component, and the Status column is removed from generated, loaded and available column lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Acts as the detail side of a requisition master-detail pair: Master is the requisition whose
    /// items are shown when ShowAllForJob is false.
    /// </summary>
    internal class JobRequisitionItemGrid : DynamicDataGrid<JobRequisitionItem>, IMasterDetailControl<JobRequisition, JobRequisitionItem>
    {
        private JobRequisition _master;

        /// <summary>
        /// Used for the filter when ShowAllForJob is true, and preferred over Master's job when a
        /// picking list is created.
        /// </summary>
        public Job? Job { get; set; }
        
        public JobRequisition? Master
        {
            get => _master;
            // Reconfigure is needed so DoReconfigure re-evaluates options.AddRows against the new
            // master.
            set
            {
                _master = value;
                Reconfigure();
            }
        }

        /// <summary>
        /// Enabled in SelectItems only while at least one row is selected.
        /// </summary>
        Button CreatePickingList;

        Button CreateOrder;
        
        Button ImportBOM;
        
        /// <summary>
        /// Paints cell backgrounds: the stock and treatment action columns get fixed tints, and
        /// every other cell is coloured from the row's quantities.
        /// </summary>
        private class UIComponent : DynamicGridGridUIComponent<JobRequisitionItem>
        {
            private JobRequisitionItemGrid Grid;
            public UIComponent(JobRequisitionItemGrid grid)
                : base()
            {
                Grid = grid;
                Parent = grid;
            }

            protected override Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (column is DynamicActionColumn actionColumn)
                {
                    // Compared by reference against the columns stored by the constructor, so
                    // these fields must be the same instances that AddDoubleColumn put into
                    // ActionColumns.
                    if (actionColumn == Grid.InStockColumn || actionColumn == Grid.OnOrderColumn)
                    {
                        return Colors.LightBlue.ToBrush(0.5);
                    }
                    
                    if (actionColumn == Grid.TreatmentRequiredColumn || actionColumn == Grid.TreatmentOnOrderColumn)
                    {
                        return Colors.Plum.ToBrush(0.5);
                    }
                }
                
                // All five quantities read here are in the constructor's HiddenColumns list.
                return JobRequisitionItemRowColors.GetBackground(
                    row.Get<JobRequisitionItem, double>(x => x.Qty),
                    row.Get<JobRequisitionItem, double>(x => x.Issued),
                    row.Get<JobRequisitionItem, double>(x => x.Allocated),
                    row.Get<JobRequisitionItem, double>(x => x.InStock),
                    row.Get<JobRequisitionItem, double>(x => x.OnOrder)
                );
            }
        }

        public bool ShowAllForJob { get; set; } = false;

        /// <summary>
        /// When the needed ID is null or empty, a None filter is returned, so the grid shows no
        /// rows instead of leaving the query unfiltered.
        /// </summary>
        public Filter<JobRequisitionItem> MasterDetailFilter
        {
            get
            {
                if (ShowAllForJob)
                {
                    if (Job == null || Job.ID == Guid.Empty)
                        return new Filter<JobRequisitionItem>().None();
                    return Filter<JobRequisitionItem>.Where(x => x.Requisition.Job.ID).IsEqualTo(Job.ID);
                }
                else
                {
                    if (Master == null || Master.ID == Guid.Empty)
                        return new Filter<JobRequisitionItem>().None();
                    return Filter<JobRequisitionItem>.Where(x => x.Requisition.ID).IsEqualTo(Master.ID);
                }
            }
        }

        public JobRequisitionItemGrid()
        {
            // Includes every field that other code reads from rows, such as Status in DoEdit,
            // PickRequested and Qty in DoCreatePickingList, and the quantities used for row
            // colours.
            HiddenColumns
                .Add(x => x.Product.ID)
                .Add(x => x.Style.ID)
                .Add(x => x.Dimensions.Unit.ID)
                .Add(x => x.Dimensions.Unit.HasHeight)
                .Add(x => x.Dimensions.Unit.HasLength)
                .Add(x => x.Dimensions.Unit.HasWidth)
                .Add(x => x.Dimensions.Unit.HasQuantity)
                .Add(x => x.Dimensions.Unit.HasWeight)
                .Add(x => x.Dimensions.Unit.Formula)
                .Add(x => x.Dimensions.Unit.Format)
                .Add(x => x.Dimensions.Height)
                .Add(x => x.Dimensions.Length)
                .Add(x => x.Dimensions.Width)
                .Add(x => x.Dimensions.Quantity)
                .Add(x => x.Dimensions.Weight)
                .Add(x => x.Dimensions.Value)
                .Add(x => x.Dimensions.UnitSize)
                .Add(x => x.UnitCost)
                .Add(x => x.Issued)
                .Add(x => x.Status)
                .Add(x => x.OnOrder)
                .Add(x => x.InStock)
                .Add(x => x.Allocated)
                .Add(x => x.TreatmentRequired)
                .Add(x => x.TreatmentOnOrder)
                .Add(x => x.PickRequested);
            
            // Each column is kept in a field because UIComponent picks colours by reference to it
            // and ConfigureColumnGroups groups it.
            InStockColumn = AddDoubleColumn(x => x.InStock, "Stk.", "Total units currently in stock, regardless of style.");
            OnOrderColumn = AddDoubleColumn(x => x.OnOrder, "Ord.", "Total units currently on order.");
            TreatmentRequiredColumn = AddDoubleColumn(x => x.TreatmentRequired, "Req.", "Total units in stock needing treatment.");
            TreatmentOnOrderColumn = AddDoubleColumn(x => x.TreatmentOnOrder, "Ord.", "Total units currently on order for treatment.");
            AllocatedColumn  = AddDoubleColumn(x => x.Allocated, "Stk.", "Total units in stock in the correct style.");
            PickRequestedColumn = AddDoubleColumn(x => x.PickRequested, "P/L.", "Total units on picking lists.");
            IssuedColumn = AddDoubleColumn(x => x.Issued, "Iss.", "Total units issued.");

            // Strips Status from the column chooser's list, matching what GenerateColumns and
            // LoadColumns do.
            GetAvailableColumns += OnGetAvailableColumns;
            
            ImportBOM = AddEditButton("Import from BOM", Lucide.download, DoImportFromBOM);
            CreateOrder = AddEditButton("Create Order", Lucide.eye, DoCreatePurchaseOrder);
            CreatePickingList = AddEditButton("Create Picking List", Lucide.truck, DoCreatePickingList);
        }

        /// <summary>
        /// Only the picking-list button follows the selection here; the import and order buttons
        /// are not toggled.
        /// </summary>
        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);
            
            CreatePickingList.IsEnabled = rows != null && rows.Any();

        }

        /// <summary>
        /// Requires a Master. The user picks one bill of materials from the master's job; its items
        /// are queried with the import column set and converted through LoadFromBOMItem. Each new
        /// item's requisition is copied from Master, and all of them are saved in one SaveItems
        /// call. Returns false if there is no master or the dialog is cancelled.
        /// </summary>
        private bool DoImportFromBOM(Button button, CoreRow[] rows)
        {
            if (Master == null)
            {
                MessageWindow.ShowMessage("Please select a requisition to import into.", "No requisition selected");
                return false;
            }
            
            if (!MultiSelectDialog.SelectItem<JobBillOfMaterials>(out var bom, 
                    Filter<JobBillOfMaterials>.Where(x => x.Job.ID).IsEqualTo(Master.Job.ID),
                    Columns.None<JobBillOfMaterials>().Add(x => x.ID)))
                return false;
            
            // If the chosen bill has no items, the list stays empty and SaveItems receives an
            // empty collection.
            var bomItems = Client.Query<JobBillOfMaterialsItem>(
                Filter<JobBillOfMaterialsItem>.Where(x => x.BillOfMaterials.ID).IsEqualTo(bom.ID),
                JobBillOfMaterialsItemGrid.ColumnsForJobRequisitionItemImport()).ToArray<JobBillOfMaterialsItem>();

            var jris = new List<JobRequisitionItem>();

            foreach (var bomItem in bomItems)
            {
                var jri = JobBillOfMaterialsItemGrid.LoadFromBOMItem(bomItem, Master.Job);
                jri.Requisition.CopyFrom(Master);
                jris.Add(jri);
            }

            SaveItems(jris);

            return true;
        }

        /// <summary>
        /// Returns false on an empty selection. Otherwise it asks for a supplier, and if one is
        /// chosen it saves an order, one order item per selected row, and one allocation per item
        /// inside a modal progress window. It then opens the order for editing.
        /// </summary>
        private bool DoCreatePurchaseOrder(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                return false;
            }

            var select = new MultiSelectDialog<Supplier>(LookupFactory.DefineFilter<Supplier>(), Columns.None<Supplier>().Add(x => x.ID),false);

            Guid supplierID;

            var _po = new PurchaseOrder();

            if (select.ShowDialog())
            {
                // Only the first selected supplier ID is used.
                supplierID = select.IDs().First();
                
                Progress.ShowModal("Creating Purchase Order", (progress) =>
                {
                    _po.Description = "Created from Job Requisition Screen" + Environment.NewLine;

                    
                    _po.RaisedBy.ID = App.EmployeeID;
                    _po.Supplier.ID = supplierID;
                    
                    // The order is saved before its items so that _po.ID is available for each
                    // item's PurchaseOrder link.
                    Client.Save(_po, "Created From Requisition Screen");
                    
                    progress.Report("Creating Order Items");
                    
                    // Maps each selected requisition item to the order item built from it, so the
                    // allocation loop can pair them after the save.
                    var items = new Dictionary<JobRequisitionItem, PurchaseOrderItem>();
                    
                    foreach (var row in rows.ToObjects<JobRequisitionItem>())
                    {
                        var poi = new PurchaseOrderItem();

                        poi.PurchaseOrder.ID = _po.ID;

                        poi.Product.ID = row.Product.ID;
                        poi.Product.Code = row.Product.Code;
                        poi.Product.Name = row.Product.Name;
                        poi.Qty = row.Qty;
                        poi.Dimensions.CopyFrom(row.Dimensions);
                        // Value and UnitSize are set again after CopyFrom, so the requisition
                        // item's own figures end up on the order item.
                        poi.Dimensions.Value = row.Dimensions.Value;
                        poi.Style.ID = row.Style.ID;
                        poi.Style.Code = row.Style.Code;
                        poi.Style.Description = row.Style.Description;
                        poi.Dimensions.UnitSize = row.Dimensions.UnitSize;
                        poi.Description = row.Product.Name + " (" + poi.Dimensions.ToString() + ")";
                        poi.Cost = row.UnitCost;
                        poi.Job.ID = row.Job.ID;

                        items[row] = poi;
                    }
                    
                    // Order items must be saved before the allocations are built, because each
                    // allocation reads the item's ID.
                    Client.Save(items.Values, "Created From Requisition Screen");
                    
                    var allocs = new List<PurchaseOrderItemAllocation>();

                    foreach (var jri in items.Keys)
                    {
                        var alloc = new PurchaseOrderItemAllocation();
                        alloc.Job.ID = jri.Job.ID;
                        alloc.JobRequisitionItem.ID = jri.ID;
                        // The allocation quantity equals the order item's Qty, which was copied
                        // from the requisition item, so the full requested quantity is allocated.
                        alloc.Quantity = items[jri].Qty;
                        alloc.Item.ID = items[jri].ID;
                        allocs.Add(alloc);
                    }
                    Client.Save(allocs, "Created From Requisition Screen");
                });
            }

            // Opens the order editor on _po after the save.
            var po = new SupplierPurchaseOrders();
            po.EditItems(new PurchaseOrder[] { _po });

            return true;
        }

        /// <summary>
        /// Returns false on an empty selection, or when every selected row already has
        /// PickRequested equal to Qty. Otherwise it opens an editor for a new picking list and,
        /// only if that returns true, saves one item for each row still short. Returns true even
        /// when the editor is closed without creating the list.
        /// </summary>
        private bool DoCreatePickingList(Button button, CoreRow[] rows)
        {
            if (rows == null || !rows.Any())
            {
                return false;
            }

            // Compares with IsEffectivelyEqual rather than ==, so stored double values count as
            // matching.
            if (rows.All(r => r.Get<JobRequisitionItem, double>(x => x.PickRequested, true)
                              .IsEffectivelyEqual(r.Get<JobRequisitionItem, double>(x => x.Qty, true))))
            {
                MessageWindow.ShowMessage("All Items have been picked!", "Error");
                return false;
            }

            var picklist = new PickingList();

            // The job comes from Job first, then from Master's job, then from an empty JobLink.
            if (Job != null)
                picklist.Job.CopyFrom(Job);
            else // Master.Job could also be null, so fall back on a default JobLink.
                picklist.Job.CopyFrom(Master?.Job ?? new JobLink());
            
            // EditItems saves the picking list when accepted, which gives picklist.ID the value
            // the items link to below.
            var created = new PickingListGrid().EditItems(new PickingList[] { picklist });
            if (created)
            {
                Progress.ShowModal("Creating Picking List",
                    progress =>
                    {
                        var toSave = new List<PickingListItem>();
                        var jris = rows.Select(x => x.ToObject<JobRequisitionItem>());
                        foreach (var jri in jris) 
                        {
                            // Rows already fully requested are skipped, so a mixed selection
                            // creates items only for the remainder.
                            if (!jri.PickRequested.IsEffectivelyEqual(jri.Qty)) 
                            {
                                var item = new PickingListItem();
                                item.PickingList.ID = picklist.ID;
                                item.PickingList.Synchronise(picklist);

                                item.SourceJRI.ID = jri.ID;
                                item.SourceJRI.Synchronise(jri);

                                item.Product.ID = jri.Product.ID;
                                item.Product.Synchronise(jri.Product);

                                item.Style.ID = jri.Style.ID;
                                item.Style.Synchronise(jri.Style);

                                item.Dimensions.CopyFrom(jri.Dimensions);

                                // Only the outstanding amount is picked: for example, Qty 10 with
                                // PickRequested 4 gives a picking list item of 6.
                                item.Quantity = jri.Qty - jri.PickRequested;

                                toSave.Add(item);
                            }
                        }

                        Client.Save(toSave, "Created from Job Requisition");
                    }
                );
            }
            
            return true;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
            options.MultiSelect = true;
            // Adding follows only whether Master is set; CanCreateItems also requires a non-empty
            // ID.
            options.AddRows = Master != null;
            options.ExportData = true;
        }

        protected override void Reload(Filters<JobRequisitionItem> criteria, Columns<JobRequisitionItem> columns, ref SortOrder<JobRequisitionItem>? sort,
            CancellationToken token, Action<CoreTable, Exception> action)
        {
            // The master-detail filter is added to any filters the caller passed in, so user
            // filters narrow it further.
            criteria.Add(MasterDetailFilter);
            // Replaces whatever sort was passed in, so rows always run from the highest
            // requisition number down.
            sort = new SortOrder<JobRequisitionItem>(x => x.Requisition.Number, SortDirection.Descending);
            base.Reload(criteria, columns, ref sort, token, action);
        }

        protected override bool CanCreateItems()
        {
            // Blocks creation for a master that has no non-empty ID, even when AddRows allowed the
            // add button.
            return base.CanCreateItems() && ((Master?.ID ?? Guid.Empty) != Guid.Empty);
        }

        /// <summary>
        /// New items are linked to Master and to Master's job, and they start with a quantity of 1;
        /// without a master only the quantity is set.
        /// </summary>
        public override JobRequisitionItem? CreateItem()
        {
            var item = base.CreateItem();
            if (item != null)
            {
                if (Master != null)
                {
                    item.Requisition.ID = Master.ID;
                    item.Requisition.Synchronise(Master);
                    item.Job.ID = Master.Job.ID;
                    item.Job.Synchronise(Master.Job);
                }

                item.Qty = 1;
            }

            return item;
        }

        /// <summary>
        /// Created on the first cost-relevant edit and reused for later edits made through this
        /// grid.
        /// </summary>
        private JobRequisitionItem.JRICostData? _jriCostData = null;

        protected override void OnAfterEditorValueChanged(DynamicEditorGrid grid, JobRequisitionItem[] items, AfterEditorValueChangedArgs args, Dictionary<string, object?> changes)
        {
            base.OnAfterEditorValueChanged(grid, items, args, changes);
            // Costs are recalculated only when the product, style or supplier changes, or when the
            // dimensions change as a whole or in any of their fields.
            if (args.ColumnName.Equals("Product.ID") 
                || args.ColumnName.Equals("Dimensions") || args.ColumnName.StartsWith("Dimensions.") 
                || args.ColumnName.Equals("Style.ID")
                || args.ColumnName.Equals("Supplier.ID"))
            {
                _jriCostData ??= new JobRequisitionItem.JRICostData();
                JobRequisitionItem.UpdateCosts(items, changes, _jriCostData);
            }
        }
        
        DynamicActionColumn InStockColumn;
        DynamicActionColumn OnOrderColumn;
        DynamicActionColumn TreatmentRequiredColumn;
        DynamicActionColumn TreatmentOnOrderColumn;
        DynamicActionColumn AllocatedColumn;
        DynamicActionColumn PickRequestedColumn;
        DynamicActionColumn IssuedColumn;
        
        /// <summary>
        /// Builds a text column with two decimal places and a width of 50, adds a tooltip only when
        /// text is given, registers the column in ActionColumns and returns it so the caller can
        /// keep it.
        /// </summary>
        private DynamicActionColumn AddDoubleColumn(Expression<Func<JobRequisitionItem, object>> property, string header, string? tooltip = null)
        {
            var column = new DynamicTextColumn<JobRequisitionItem>(property)
            {
                Format = "F2",
                HeaderText = header , 
                Width = 50
            };

            if (tooltip is not null)
            {
                column.ToolTip = (c, r) => c.TextToolTip(tooltip);
            }
            
            ActionColumns.Add(column);

            return column;
        }

        /// <summary>
        /// PickRequestedColumn is left out of every group.
        /// </summary>
        protected override void ConfigureColumnGroups()
        {
            GetColumnGrouping()
                .AddGroup("Stock", InStockColumn, OnOrderColumn)
                .AddGroup("Treatment", TreatmentRequiredColumn, TreatmentOnOrderColumn)
                .AddGroup("Allocated", AllocatedColumn, IssuedColumn);
        }

        /// <summary>
        /// The fixed columns come first and the base grid's columns follow. Status is removed
        /// afterwards, in case the base list contains it.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns();
            columns.Add<JobRequisitionItem>(x => x.Created, 80, "Date", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Job.JobNumber, 70, "Job", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Number, 50, "NO.", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Product.Code, 70, "Code", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Product.Name, 200, "Product Name", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Style.Description, 150, "Style", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Qty, 50, "Qty", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Dimensions.UnitSize, 50, "Size", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.PurchaseOrderNumbers, 80, "PO Numbers", "", Alignment.MiddleLeft);
            columns.Add<JobRequisitionItem>(x => x.Notes, 300, "Notes", "", Alignment.MiddleLeft);
            columns.AddRange(base.GenerateColumns());
            
            RemoveStatusColumn(columns);
            
            return columns;
        }

        /// <summary>
        /// Matches on the full dotted property name and removes only the first match, returning at
        /// once, so removing while looping is harmless. A list without Status is left unchanged.
        /// </summary>
        private static void RemoveStatusColumn(List<DynamicGridColumn> columns)
        {
            var statusPropertyName = CoreUtils.GetFullPropertyName<JobRequisitionItem, JobRequisitionItemStatus>(x => x.Status, ".");
            for (var c = 0; c < columns.Count; c++)
            {
                if (String.Equals(columns[c].ColumnName, statusPropertyName))
                {
                    columns.RemoveAt(c);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Removes Status from saved column layouts as well.
        /// </summary>
        protected override DynamicGridColumns LoadColumns()
        {
            var columns = base.LoadColumns();
            RemoveStatusColumn(columns);
            return columns;
        }
        
        private void OnGetAvailableColumns(GetAvailableColumnsEventArgs args)
        {
            RemoveStatusColumn(args.Columns);
        }

        protected override IDynamicGridUIComponent<JobRequisitionItem> CreateUIComponent()
        {
            return new UIComponent(this);
        }

        /// <summary>
        /// Editing is refused for the whole selection when any selected row's status is not
        /// Requisition. The user gets a warning and base.DoEdit is never reached.
        /// </summary>
        protected override void DoEdit()
        {
            if (SelectedRows.Any(r =>
                    r.Get<JobRequisitionItem, JobRequisitionItemStatus>(x => x.Status) != JobRequisitionItemStatus.Requisition))
            {
                MessageWindow.ShowMessage("You can not edit this item", "!!!!WARNING!!!!");
                return;
            }
            
            base.DoEdit();
        }


    }
}
