/*
 * Shows approved, open requisition lines of active jobs in a multi-select grid and lets users
 * order, allocate, pick, consolidate, split, substitute and archive them. Reload adds fixed
 * filters to the query. For each calculated quantity column the view asks for, it runs extra keyed
 * queries for stock movements, order allocations, general orders and open picking list items, then
 * fills those columns row by row on the client. Toolbar buttons start disabled and SelectItems
 * enables them once a row is selected; per-row actions come from the menu built in BuildMenu. Most
 * actions save through Client, then reload the touched rows with RefreshRows or the whole grid
 * with Refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Core.Reports;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.Wpf.Reports;

using ObmeLor.WPF;

using System.Threading;

namespace PrivaTor
{
    /// <summary>
    /// Grid of JobRequisitionItem rows whose stock, order and picking figures are computed in
    /// Reload instead of being loaded from the server; the colour and due-date properties below are
    /// read by the nested UIComponent.
    /// </summary>
    public class ReservationManagementItemGrid : DynamicDataGrid<JobRequisitionItem>, ISpecificGrid
    {
        /*** ACTION BUTTONS ***/

        private Button CreateOrder;
        /// <summary>
        /// Each action button is created disabled in the constructor, and SelectItems sets
        /// IsEnabled on all five together.
        /// </summary>
        private Button ArchiveButton;        
        private Button CreatePickingList;
        private Button ConsolidateHoldings;

        private Button AutoAllocate;


        /*** COLUMNS ***/

        private DynamicActionColumn InStockColumn;
        /// <summary>
        /// Kept as fields so GetCellBackground can tint cells by comparing column references and
        /// ConfigureColumnGroups can group them; each is created by AddDoubleColumn.
        /// </summary>
        private DynamicActionColumn OnOrderColumn;
        private DynamicActionColumn TreatmentRequiredColumn;
        private DynamicActionColumn TreatmentOnOrderColumn;
        private DynamicActionColumn AllocatedColumn;
        private DynamicActionColumn PickRequestedColumn;
        private DynamicActionColumn IssuedColumn;

        /// <summary>
        /// Loads the saved user settings first, then registers hidden properties, the quantity
        /// columns, the optional row menu and the toolbar buttons.
        /// </summary>
        public ReservationManagementItemGrid()
        {
            /*** USER SETTINGS ***/
            UserSettings = new UserConfiguration<ReservationManagementUserSettings>().Load();
            // The loaded filter settings are handed to the filter component; GridOnFilterSelected
            // later writes any new choice back through the same UserConfiguration type.
            FilterComponent.SetSettings(UserSettings.Filters, false);

            /*** HIDDEN COLUMNS ***/
            HiddenColumns.Add((JobRequisitionItem req) => req.ID);
            // Several of these properties are read straight from rows elsewhere in this class: Qty
            // and PickRequested in DoCreatePickingList, and Qty, Issued, Allocated, InStock and
            // OnOrder for the row background colour.
            HiddenColumns.Add((JobRequisitionItem req) => req.Qty);
            HiddenColumns.Add((JobRequisitionItem req) => req.InStock);
            HiddenColumns.Add((JobRequisitionItem req) => req.OnOrder);
            HiddenColumns.Add((JobRequisitionItem req) => req.TreatmentOnOrder);
            HiddenColumns.Add((JobRequisitionItem req) => req.TreatmentRequired);
            HiddenColumns.Add((JobRequisitionItem req) => req.Allocated);
            HiddenColumns.Add((JobRequisitionItem req) => req.PickRequested);
            HiddenColumns.Add((JobRequisitionItem req) => req.Issued);

            // Product, style, requisition, job and dimension fields are read when rows are turned
            // into objects, e.g. CreatePurchaseOrder uses Product, Style, Dimensions,
            // Job.JobNumber and Requisition.Number, and BuildMenu reads
            // Dimensions.Unit.Conversion.
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.Name);
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.Code);
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.Group.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.Group.Code);
            HiddenColumns.Add((JobRequisitionItem req) => req.Product.Group.Description);
            HiddenColumns.Add((JobRequisitionItem req) => req.Style.Group.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Style.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Style.Code);
            HiddenColumns.Add((JobRequisitionItem req) => req.Style.Description);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.Job.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.Job.JobNumber);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.Job.Name);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.Number);
            HiddenColumns.Add((JobRequisitionItem req) => req.Requisition.DueDate);
            HiddenColumns.Add((JobRequisitionItem req) => req.Job.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Job.Name);
            HiddenColumns.Add((JobRequisitionItem req) => req.Job.JobNumber);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.UnitSize);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Length);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Width);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Height);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Weight);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Quantity);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Value);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.ID);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.HasLength);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.HasHeight);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.HasWidth);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.HasWeight);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.HasQuantity);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.Formula);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.Format);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.Code);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.Description);
            HiddenColumns.Add((JobRequisitionItem req) => req.Dimensions.Unit.Conversion);
            HiddenColumns.Add((JobRequisitionItem req) => req.UnitCost);


            // Qty is added as a plain double column but kept in no field, since neither the
            // colouring nor the column groups refer to it.
            AddDoubleColumn((JobRequisitionItem x) => x.Qty, "Qty.");

            // The short headers repeat ('Stk.' twice, 'Ord.' twice); the repeated ones sit in
            // different groups set up in ConfigureColumnGroups.
            InStockColumn = AddDoubleColumn((JobRequisitionItem x) => x.InStock, "Stk.", "Total units currently in stock, regardless of style.");
           
            OnOrderColumn = AddDoubleColumn((JobRequisitionItem x) => x.OnOrder, "Ord.", "Total units currently on order.");

            TreatmentRequiredColumn = AddDoubleColumn((JobRequisitionItem x) => x.TreatmentRequired, "Req.", "Total units in stock needing treatment.");

            TreatmentOnOrderColumn = AddDoubleColumn((JobRequisitionItem x) => x.TreatmentOnOrder, "Ord.", "Total units currently on order for treatment.");
     
            AllocatedColumn = AddDoubleColumn((JobRequisitionItem x) => x.Allocated, "Stk.", "Total units in stock in the correct style.");

            // The picking list column is the only quantity column placed in none of the column
            // groups.
            PickRequestedColumn = AddDoubleColumn((JobRequisitionItem x) => x.PickRequested, "P/L.", "Total units on picking lists.");

            IssuedColumn = AddDoubleColumn((JobRequisitionItem x) => x.Issued, "Iss.", "Total units issued.");

            // The per-row action menu is added only for users who may edit requisition items;
            // without it none of the BuildMenu actions can be reached.
            if (Security.CanEdit<JobRequisitionItem>())
            {
                ActionColumns.Add(new DynamicMenuColumn(BuildMenu));
            }

            ColumnsTag = "JobRequisitionReview";

            // Every filter choice goes through GridOnFilterSelected, which saves it and reloads
            // the grid.
            FilterComponent.OnFiltersSelected += GridOnFilterSelected;

            // Each toolbar button starts disabled; SelectItems turns all five on when at least one
            // row is selected and off when none is.
            CreateOrder = AddEditButton("Orders", PRS.Shared.Lucide.archive, PurchaseOrder_Click);
            CreateOrder.IsEnabled = false;

            CreatePickingList = AddEditButton("Create Picking List", PRS.Shared.Lucide.truck, DoCreatePickingList);
            CreatePickingList.IsEnabled = false;

            ArchiveButton = AddEditButton("Archive", PRS.Shared.Lucide.archive, ArchiveButton_Clicked);
            ArchiveButton.IsEnabled = false;

            ConsolidateHoldings = AddEditButton("Consolidate", PRS.Shared.Lucide.check_circle, ConsolidateHoldings_Clicked);
            ConsolidateHoldings.IsEnabled = false;

            AutoAllocate = AddEditButton("AutoAllocate", PRS.Shared.Lucide.check_circle, AutoAllocate_Clicked);
            AutoAllocate.IsEnabled = false;
        }

		/// <summary>
		/// Opens the auto-allocation dialog for the selected rows with the company default style,
		/// and reloads just those rows if it returns true. Returns false on every path, so any
		/// refresh comes from RefreshRows.
		/// </summary>
		private bool AutoAllocate_Clicked(Button button, CoreRow[] rows)
		{
            if (rows.Length == 0)
            {
                MessageWindow.ShowMessage("Please select at least one requisition line to allocate.", "Auto Allocate", MessageWindow.WarningImage);
                return false;
            }
            var window = new ReservationManagementAutoAllocationWindow(rows, CompanyDefaultStyle)
            {
                Owner = Window.GetWindow(button)
            };
            if (window.ShowDialog() == true)
            {
                RefreshRows(rows);
            }
            return false;
        }

		/// <summary>
		/// Re-reads the given rows by ID with the grid's DataColumns and swaps the new values in
		/// through UpdateRows. A row whose ID does not come back is left as it was, and UpdateRows
		/// is not called when no row matched.
		/// </summary>
		private void RefreshRows(params CoreRow[] rows)
		{
			// Reload the selected rows from the database.
			var ids = rows.Select(r => r.Get<JobRequisitionItem, Guid>(x => x.ID, true)).Distinct().ToArray();
			// An empty row list produces no IDs, so this returns before any query is made.
			if (ids.Length == 0)
				return;

			// Results are keyed by ID in a dictionary, so each ID must come back at most once;
			// duplicate selected rows were already collapsed by Distinct.
			var jri = Client.Query<JobRequisitionItem>(Filter<JobRequisitionItem>.Where(x => x.ID).InList(ids), DataColumns())
				.ToObjects<JobRequisitionItem>()
				.ToDictionary(x => x.ID);
			
            List<CoreRow> changedRows = new List<CoreRow>();
            List<JobRequisitionItem> changedItems = new List<JobRequisitionItem>();
			// Rows and replacement objects are collected side by side, so index i of one array
			// matches index i of the other when both are passed to UpdateRows.
			foreach (var row in rows)
			{
				if (jri.TryGetValue(row.Get<JobRequisitionItem, Guid>(x => x.ID, true), out var updatedJri))
				{
                    changedRows.Add(row);
                    changedItems.Add(updatedJri);
				}
			}
            if (changedRows.Count > 0)
                UpdateRows(changedRows.ToArray(), changedItems.ToArray());
		}

		/// <summary>
		/// Pops up a context menu with two ways to choose the target location; the chosen location
		/// and the selected rows go to ConsolidateStockLocations. Returns false at once because the
		/// work happens later, inside the menu commands.
		/// </summary>
		private bool ConsolidateHoldings_Clicked(Button button, CoreRow[] rows)
        {
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(new MenuItem()
            {
                Header = "Move to Location",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                {
                    // Only active locations are offered; if several are ticked, only the first one
                    // returned by Items() is used.
                    var locations = new MultiSelectDialog<StockLocation>(FilterBuilder.IsEqualTo<StockLocation, bool>(Filter<StockLocation>.Where(x => x.Active), true), null, false);
                    if (locations.ShowDialog())
                    {
                        ConsolidateStockLocations(rows, locations.Items().First());
                    }
                })
            });
            menu.Items.Add(new Separator());
            menu.Items.Add(new MenuItem()
            {
                Header = "Create New Location",
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() =>
                {
                    // A blank location is opened in the standard editor, and consolidation runs
                    // only if EditItems returns true, with that edited object as the target.
                    var location = new StockLocation();
                    if (DynamicGridUtils.CreateDynamicGrid<StockLocation>(typeof(DynamicDataGrid<>)).EditItems(new StockLocation[] { location }))
                    {
                        ConsolidateStockLocations(rows, location);
                    }
                })
            });

            menu.IsOpen = true;

            return false;
        }

        /// <summary>
        /// Moves the stock holdings linked to the selected requisition lines into one location. For
        /// each holding it writes an outgoing and an incoming movement, all under a single
        /// AdjustStockLocation batch, inside a modal progress window. When no movements are linked
        /// nothing is saved, not even the batch.
        /// </summary>
        private void ConsolidateStockLocations(CoreRow[] rows, StockLocation location)
        {
            Progress.ShowModal("Consolidating Items", progress =>
            {
                var requisitionItemIDs = rows.Select(r => r.Get<JobRequisitionItem, Guid>(x => x.ID, true)).Distinct().ToArray();

                // Only what is needed to group movements into holdings and build new ones is
                // fetched: product, style, location, job, units, balance, requisition line and
                // dimensions.
                var movements = Client.Query<StockMovement>(
                        FilterBuilder.InList(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID), requisitionItemIDs),
                        Columns.None<StockMovement>().Add(x => x.Product.ID).Add(x => x.Style.ID).Add(x => x.Location.ID).Add(x => x.Job.ID).Add(x => x.Units).Add(x => x.Balance).Add(x => x.JobRequisitionItem.ID).AddDimensionsColumns(x => x.Dimensions)
                    );

                if (movements.Rows.Any())
                {
                    progress.Report("Creating Batch");

                    // The batch is saved before any movement is built so that its ID can be
                    // stamped on each of them.
                    var batch = new StockMovementBatch();
                    batch.TimeStamp = DateTime.Now;
                    batch.Type = StockMovementBatchType.AdjustStockLocation;
                    batch.Employee.ID = App.EmployeeID;
                    Client.Save(batch, "Consolidating requisition items into single location");

                    progress.Report("Creating Transactions");

                    List<StockMovement> writes = new List<StockMovement>();
                    foreach (var requisitionItemID in requisitionItemIDs)
                    {
                        // Holdings are worked out separately for each requisition line from that
                        // line's own movements, so two lines never share a holding even when
                        // product, style and location match.
                        var holdings = movements.Rows.Where(r => r.Get<StockMovement, Guid>(x => x.JobRequisitionItem.ID, true) == requisitionItemID)
                            .ToObjects<StockMovement>().ToArray()
                            .GroupMovements().ToArray();

                        foreach (var holding in holdings)
                        {
                            // The outgoing half leaves the location from CreateMovement unchanged
                            // and records the holding's Units as issued at the holding's average
                            // value.
                            var outMovement = holding.CreateMovement();
                            outMovement.Employee.ID = batch.Employee.ID;
                            outMovement.Issued = holding.Units;
                            outMovement.Cost = holding.AverageValue;
                            outMovement.JobRequisitionItem.ID = requisitionItemID;
                            outMovement.Batch.ID = batch.ID;
                            outMovement.Notes = $"Consolidating requisition item holdings from {holding.Location.Code} to {location.Code}";
                            writes.Add(outMovement);

                            var inMovement = holding.CreateMovement();
                            // The incoming half is dated one tick after the outgoing one, so
                            // ordered by date the issue comes before the receipt; it receives the
                            // same units and cost at the target location.
                            inMovement.Date = outMovement.Date.AddTicks(1);
                            inMovement.Employee.ID = batch.Employee.ID;
                            inMovement.Location.ID = location.ID;
                            inMovement.Received = holding.Units;
                            inMovement.Cost = holding.AverageValue;
                            inMovement.JobRequisitionItem.ID = requisitionItemID;
                            inMovement.Batch.ID = batch.ID;
                            inMovement.Notes = $"Consolidating requisition item holdings from {holding.Location.Code} to {location.Code}";
                            // The pair is linked as a transfer before the receipt joins the write
                            // list.
                            StockMovement.LinkTransfers(outMovement, inMovement);
                            writes.Add(inMovement);
                        }
                    }

                    // All pairs for all selected lines are written in one save.
                    Client.Save(writes, $"Consolidated requisition item holdings to {location.Code}");
                }
            });
        }

        /// <summary>
        /// Does nothing for an empty selection; otherwise shows a menu whose two entries each
        /// receive the same selected rows.
        /// </summary>
        private bool PurchaseOrder_Click(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
                return false;

			var menu = new ContextMenu();
			menu.AddItem("Create Purchase Order", null, rows, CreatePurchaseOrder);
			menu.AddItem("Add to Existing Order", null, rows, AddToExistingOrder);
			menu.IsOpen = true;
			return false;
        }

		/// <summary>
		/// Builds one order request per distinct product, style and dimensions from the selected
		/// rows and shows them in the stock forecast order screen. If that screen is confirmed, it
		/// creates the orders and reloads the rows. Cancel at the style prompt stops before
		/// anything is built.
		/// </summary>
		private void CreatePurchaseOrder(CoreRow[] rows)
		{
            var includeStyle = MessageWindow.ShowYesNoCancel("Include Style in Order?", "Confirm");
            if (includeStyle == MessageWindowResult.Cancel)
                return;

            var jris = new List<StockForecastOrderData>();
            foreach (var row in rows)
            {
                var jri = row.ToObject<JobRequisitionItem>();
                // Answering No replaces the line's style with an empty ProductStyle, so lines that
                // differ only by style merge into one entry below.
                if (includeStyle != MessageWindowResult.Yes)
                {
                    jri.Style.CopyFrom(new ProductStyle());
                }

                _ = jri.Dimensions;
                // The quantity to order is what is still uncovered, floored at zero: Qty 10 with
                // InStock 3, OnOrder 2 and Issued 1 gives 4, while Qty 5 with 7 already covered
                // gives 0, not −2.
                double quantity = Math.Max(jri.Qty - (jri.InStock + jri.OnOrder + jri.Issued), 0);
                double cost = jri.UnitCost;
                // Quantity and cost are passed by ref, so whatever values ConvertDimensions leaves
                // are the ones summed and recorded below.
                PRSDimensionUtils.DimensionUtils.ConvertDimensions(jri.Dimensions, ref quantity, ref cost, Client<ProductDimensionUnit>.Provider);

                // A line joins an existing entry only when product ID, style ID and dimensions are
                // all equal; two such lines needing 4 and 3 become one entry requiring 7.
                var item = jris.FirstOrDefault(x => x.Product.ID == jri.Product.ID && x.Style.ID == jri.Style.ID && x.Dimensions.Equals(jri.Dimensions));
                if (item == null)
                {
                    item = new StockForecastOrderData(jri.Product, jri.Style, jri.Dimensions);
                    jris.Add(item);
                }
                item.RequiredQuantity += quantity;
                // Besides the running total, each line's share is recorded against its job and
                // line ID under a 'JobNumber-RequisitionNumber' label.
                item.SetRequiredQuantity(jri.Job.ID, jri.ID, $"{jri.Job.JobNumber}-{jri.Requisition.Number}", quantity);
            }

            var screen = new StockForecastOrderScreen(jris, false) { Owner = Application.Current.MainWindow };
            if (screen.ShowDialog() == true)
            {
				screen.CreateOrders("Reservation Management");
				RefreshRows(rows);
            }
		}

		/// <summary>
		/// Adds one purchase order item per selected row to an open order chosen in a dialog
		/// (ClosedDate still DateTime.MinValue), then opens that order. Each item gets an
		/// allocation back to its requisition line. Only the first selected order is used.
		/// </summary>
		private void AddToExistingOrder(CoreRow[] rows)
		{
			var dialog = new MultiSelectDialog<PurchaseOrder>(FilterBuilder.IsEqualTo<PurchaseOrder, DateTime>(Filter<PurchaseOrder>.Where(x => x.ClosedDate), DateTime.MinValue), Columns.None<PurchaseOrder>().Add(x => x.ID), false);
			if (dialog.ShowDialog())
			{
                var orderID = dialog.IDs().First();

				var jris = rows.ToArray<JobRequisitionItem>();
                var items = new List<(PurchaseOrderItem, PurchaseOrderItemAllocation)>();    
                foreach (var jri in jris)
                {
                    // The item quantity is the same uncovered amount as in CreatePurchaseOrder
                    // (Qty minus InStock, OnOrder and Issued, floored at zero), expressed in the
                    // line's own dimensions.
                    PurchaseOrderItem item = new PurchaseOrderItem()
                    {
                        Description = jri.Product.Name,
                        Qty = Math.Max(jri.Qty - (jri.InStock + jri.OnOrder + jri.Issued), 0)
                    };
                    item.Product.ID = jri.Product.ID;
                    item.Product.Synchronise(jri.Product);
                    item.Dimensions.CopyFrom(jri.Dimensions, false);
                    item.Style.ID = jri.Style.ID;
                    item.Style.Synchronise(jri.Style);

                    item.PurchaseOrder.ID = orderID;

                    // The allocation quantity is the first value returned by ConvertDimensions for
                    // the item quantity and unit cost. It is computed separately from the item's
                    // own quantity.
                    var quantity = PRSDimensionUtils.DimensionUtils.ConvertDimensions(Dimensions.Copy(jri.Dimensions), item.Qty, jri.UnitCost, Client<ProductDimensionUnit>.Provider).Item1;

                    var alloc = new PurchaseOrderItemAllocation();
                    alloc.Job.CopyFrom(jri.Job);
                    alloc.JobRequisitionItem.CopyFrom(jri);
                    alloc.Quantity = quantity;

                    items.Add((item, alloc));
				}
                // Items are saved first. Only then is each allocation linked to its saved item and
                // all allocations saved in a second call, so these steps must stay in this order.
                Client.Save(items.Select(x => x.Item1), "Created from Reservation Management Screen");
                foreach (var (item, alloc) in items)
                {
                    alloc.Item.CopyFrom(item);
                }
                Client.Save(items.Select(x => x.Item2), "Created from Reservation Management Screen");

                ViewPurchaseOrder(orderID);
            }
		}

		/// <summary>
		/// Creates one picking list per job among the selected rows, due on a chosen date, with
		/// items drawn from the locations where each line's stock movements sit. Returns true only
		/// after lists were created.
		/// </summary>
		private bool DoCreatePickingList(Button button, CoreRow[] rows)
        {
            if (rows.Length == 0)
                return false;

            // Stops only when every selected row's PickRequested already effectively equals its
            // Qty; if any row still has something to pick, items are built for all selected rows.
            if (rows.All(r => CoreUtils.IsEffectivelyEqual(r.Get<JobRequisitionItem, double>(i => i.PickRequested, true), r.Get<JobRequisitionItem, double>(i => i.Qty, true))))
            {
                MessageWindow.ShowMessage("All Items have been picked!", "Error", MessageWindow.WarningImage);
                return false;
            }

            // The due date defaults to tomorrow; cancelling the date editor ends here with nothing
            // saved.
            var duedate = DateTime.Today.AddDays(1);
            if (!DateEdit.Execute("Select Due Date", ref duedate))
            {
                return false;
            }

            // Rows are grouped by their requisition's job ID, number and name, and each group
            // becomes one picking list.
            var jris = rows.ToObjects<JobRequisitionItem>()
                .GroupBy(x => new Tuple<Guid, string, string>(x.Requisition.Job.ID, x.Requisition.Job.JobNumber, x.Requisition.Job.Name))
                .ToArray();

            List<PickingList> pls = new List<PickingList>();

            Progress.ShowModal("Creating Picking Lists", progress =>
            {
                // The stock movement query for all selected lines runs on a worker task while the
                // picking lists are built and saved, and it is waited on before its result is
                // read.
                var getStockMovements = Task.Run(() => Client.Query<StockMovement>(
                        Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID).InList(rows.Select(r => r.Get<JobRequisitionItem, Guid>(c => c.ID, true)).ToArray()),
                        Columns.None<StockMovement>().Add(x => x.JobRequisitionItem.ID).Add(x => x.Location.ID).Add(x => x.Units))
                    .ToObjects<StockMovement>().ToArray());

                // Build picking list objects
                foreach (var jri in jris)
                {
                    PickingList pl = new PickingList();
                    pl.Job.ID = jri.Key.Item1;
                    pl.Job.JobNumber = jri.Key.Item2;
                    pl.Job.Name = jri.Key.Item3;
                    pl.RequestedBy.ID = App.EmployeeID;
                    pl.Title = "Picking List Created by " + App.EmployeeName;
                    pl.Due = duedate;
                    pls.Add(pl);
                }
                // Lists are saved before their items are built, and each item then copies its list
                // through CopyFrom.
                Client.Save(pls, "Created from Reservation Management Screen");

                progress.Report("Retrieving Allocations");

                getStockMovements.Wait();

                progress.Report("Creating Picking List Items");

                List<PickingListItem> pickingListItems = new List<PickingListItem>();
                foreach (var pl in pls)
                {
                    // A list's lines are found by matching each group key's job ID to the list's
                    // job ID.
                    foreach (var pljri in jris.First(x => x.Key.Item1 == pl.Job.ID).ToArray<JobRequisitionItem>())
                    {
                        double qty = pljri.Qty; // Remaining QTY required for this pick list item.
                        double cost = pljri.UnitCost;
                        var dimensions = Dimensions.Copy(pljri.Dimensions);
                        // Conversion runs only when the unit has a non-blank conversion string;
                        // qty and cost then hold whatever ConvertDimensions left, and the copied
                        // dimensions go on every item for this line.
                        if (!string.IsNullOrWhiteSpace(pljri.Dimensions.Unit.Conversion))
                        {
                            PRSDimensionUtils.DimensionUtils.ConvertDimensions(dimensions, ref qty, ref cost, Client<ProductDimensionUnit>.Provider);
                        }
                        // This calculation's complicated because we don't know how many items we can get out of the stock that's been allocated
                        // This is a potential problem case, where our stock holdings in a unit don't divide into a whole number of items
                        // In these cases, we're separating it so we can make sure we get the originally requested number of items from the holding
                        foreach (var holding in getStockMovements.Result.Where(x => x.JobRequisitionItem.ID == pljri.ID).GroupBy(x => x.Location.ID))
                        {
                            // Holdings are used location by location until qty reaches zero:
                            // needing 10 with 6 units at A and 7 at B gives an item of 6 from A
                            // and one of 4 from B, and B's other 3 units are not used.
                            if (!CoreUtils.IsEffectivelyEqual(qty, 0))
                            {
                                PickingListItem pli = new PickingListItem();
                                pli.PickingList.CopyFrom(pl);
                                pli.JobRequisitionItem.CopyFrom(pljri);
                                pli.SourceJRI.CopyFrom(pljri);
                                pli.Product.CopyFrom(pljri.Product);
                                pli.Style.CopyFrom(pljri.Style);
                                pli.Dimensions.CopyFrom(dimensions, false);
                                pli.Location.ID = holding.Key;
                                pli.Quantity = Math.Min(qty, holding.Sum(x => x.Units)); // May be less in the original unit, but here we only want the remaining items
                                pli.Cost = cost;
                                qty -= pli.Quantity; // Remove from qty pool to use 
                                pickingListItems.Add(pli);
                            }
                        }
                        // If there's some left over
                        if (!CoreUtils.IsEffectivelyEqual(qty, 0))
                        {
                            // Whatever the holdings could not cover becomes one more item with no
                            // location and no SourceJRI: needing 10 with only 6 units at A gives
                            // an extra item of 4 here.
                            PickingListItem pli = new PickingListItem();
                            pli.PickingList.CopyFrom(pl);
                            pli.JobRequisitionItem.CopyFrom(pljri);
                            pli.Product.CopyFrom(pljri.Product);
                            pli.Style.CopyFrom(pljri.Style);
                            pli.Dimensions.CopyFrom(dimensions, false);
                            pli.Quantity = qty;
                            pli.Cost = cost;
                            pickingListItems.Add(pli);
                        }
                    }
                }
                // Items for all lists go out in one save.
                Client.Save(pickingListItems, "Created from Reservation Management Screen");
            });

            // The summary shows each list's number, job number and job name, read from the list
            // objects after they were saved.
            MessageWindow.ShowMessage($"Created the following Picking Lists:\n- {String.Join("\n- ", pls.Select(x => $"{x.Number}: {x.Job.JobNumber} {x.Job.Name}"))}", "Picking Lists Created");

            // This is the only exit that returns true; every earlier exit returns false.
            return true;
        }

		/// <summary>
		/// Adds a 50-wide text column that shows the property with two decimals and an optional
		/// tooltip, and returns it so the constructor can keep a reference. A null tooltip leaves
		/// the column without a tooltip handler.
		/// </summary>
		private DynamicActionColumn AddDoubleColumn(Expression<Func<JobRequisitionItem, object>> property, string header, string? tooltip = null)
		{
            var result = new DynamicTextColumn<JobRequisitionItem>(property) { Format = "F2", HeaderText = header, Width = 50 };
            if (tooltip != null)
            {
                result.ToolTip = (column, row) => column.TextToolTip(tooltip);
            }
            ActionColumns.Add(result);
            return result;
        }

        /*** GENERATE UI COMPONENTS ***/
        protected override IDynamicGridUIComponent<JobRequisitionItem> CreateUIComponent()
        {
            // The nested UIComponent holds a reference to this grid so it can read the colour
            // settings and column fields.
            return new UIComponent(this);
        }

        /*** AUTO FILTERS ***/
        public Filter<JobRequisitionItem>? Filter { get; set; }

        /*** USER SETTINGS ***/
        public ReservationManagementUserSettings UserSettings { get; set; }

        /// <summary>
        /// When false, GetCellBackground returns null for every cell.
        /// </summary>
        public bool ShowColors { get; set; }

        /// <summary>
        /// Number of days from today within which a due date is shaded light yellow; it is tested
        /// after DueDateWarning.
        /// </summary>
        public int DueDateAlert { get; set; }

        /// <summary>
        /// Number of days from today within which a due date is shaded orange; it is tested before
        /// DueDateAlert, so orange wins where both match.
        /// </summary>
        public int DueDateWarning { get; set; }

        /// <summary>
        /// Passed to the auto-allocation and holdings windows opened from this grid.
        /// </summary>
        public ProductStyleLink CompanyDefaultStyle { get; set; }

        /*** UI COMPONENT ***/
        private class UIComponent : DynamicGridGridUIComponent<JobRequisitionItem>
		{
            /// <summary>
            /// Back-reference used for ShowColors, the due-date day counts and the column fields
            /// compared in GetCellBackground.
            /// </summary>
            private ReservationManagementItemGrid Grid;

			public UIComponent(ReservationManagementItemGrid grid)
			{
                Grid = grid;
                Parent = grid;
            }

            /*** COLOURS ***/
            protected override System.Windows.Media.Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                // Colouring is all or nothing: with ShowColors off, every cell keeps the default
                // background.
                if (!Grid.ShowColors)
                {
                    return null;
                }

                if (column is DynamicGridColumn dgc)
                {
                    // Due-date cells are coloured by how far off the date is: with DueDateWarning
                    // 3 and DueDateAlert 7, on day 10 a date of day 9 is light salmon, day 12
                    // orange, day 15 light yellow and day 20 light green. An empty date falls
                    // through to the row colour below.
                    if (dgc.ColumnName == CoreUtils.GetFullPropertyName<JobRequisitionItem, DateTime>(x => x.Requisition.DueDate, "."))
                    {
                        var date = row.Get<JobRequisitionItem, DateTime>(x => x.Requisition.DueDate, true);
                        if (!CoreUtils.IsEmpty(date))
                        {
                            var result = new System.Windows.Media.SolidColorBrush(DateTime.Today > date.Date ? Colors.LightSalmon :
                            DateTime.Today.AddDays(Grid.DueDateWarning) >= date.Date ? Colors.Orange : DateTime.Today.AddDays(Grid.DueDateAlert) >= date.Date ? Colors.LightYellow : Colors.LightGreen);
                            result.Opacity = 0.5;
                            return result;
                        }
                    }
                }
                else if (column is DynamicActionColumn dac)
                {
                    // Stock and order columns are tinted light blue and treatment columns plum,
                    // both at half opacity; other action columns fall through to the row colour.
                    if (dac == Grid.InStockColumn || dac == Grid.OnOrderColumn)
                    {
                        return Colors.LightBlue.ToBrush(0.5);
                    }
                    else if (dac == Grid.TreatmentRequiredColumn || dac == Grid.TreatmentOnOrderColumn)
                    {
                        return Colors.Plum.ToBrush(0.5);
                    }
                }

                // Every remaining cell takes a colour worked out from the row's Qty, Issued,
                // Allocated, InStock and OnOrder values.
                return JobRequisitionItemRowColors.GetBackground(row.Get<JobRequisitionItem, double>(x => x.Qty, true),
                                 row.Get<JobRequisitionItem, double>(x => x.Issued, true),
                                row.Get<JobRequisitionItem, double>(x => x.Allocated, true),
                                 row.Get<JobRequisitionItem, double>(x => x.InStock, true),
                                 row.Get<JobRequisitionItem, double>(x => x.OnOrder, true));
            }
        }

        /*** CONFIGURATION ***/
        /// <summary>
        /// Defines grid options.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            // Rows can be filtered, columns chosen and several rows selected, while adding rows,
            // import, export, print, help and row reordering are all switched off.
            base.DoReconfigure(options);

            options.FilterRows = true;
            options.SelectColumns = true;
            options.RecordCount = true;

            options.AddRows = false;
            options.ImportData = false;
            options.ExportData = false;
            options.Print = false;
            options.ShowHelp = false;
            
            options.MultiSelect = true;
            options.ReorderRows = false;
		}

        /// <summary>
        /// Saves a new settings object holding only the selected filters, then reloads so that
        /// Reload picks up FilterComponent.GetFilter().
        /// </summary>
        private void GridOnFilterSelected(DynamicGridSelectedFilterSettings settings)
        {
            UserConfiguration<ReservationManagementUserSettings> config = new UserConfiguration<ReservationManagementUserSettings>();
            config.Save(new ReservationManagementUserSettings()
            {
                Filters = settings
            });

            Refresh();
        }

		/// <summary>
		/// Default column layout: due date, job and requisition number first, then product code and
		/// name, style and unit size.
		/// </summary>
		public override DynamicGridColumns GenerateColumns()
		{
            /*** STANDARD COLUMNS ***/
			var columns = new DynamicGridColumns();

            /*** **DATES** ***/
            columns.Add<JobRequisitionItem>(x => x.Requisition.DueDate, 80, "Due", "", Alignment.MiddleCenter);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Job.JobNumber, 70, "Job", "", Alignment.MiddleCenter);
            columns.Add<JobRequisitionItem>(x => x.Requisition.Number, 50, "Requi", "", Alignment.MiddleCenter);

            /**** PRODUCT STYLES ****/
            columns.Add<JobRequisitionItem>(x => x.Product.Code, 100, "Product Code");
            columns.Add<JobRequisitionItem>(x => x.Product.Name, caption: "Product Name");
            columns.Add<JobRequisitionItem>(x => x.Style.Code, 100, "Style");


            /*** DIMENSIONS ***/
            columns.Add<JobRequisitionItem>(x => x.Dimensions.UnitSize, 70, "Size");

            return columns;
        }

        protected override void ConfigureColumnGroups()
        {
            // Three groups of two columns each; PickRequestedColumn is left out of every group.
            GetColumnGrouping()
                    .AddGroup("Stock", InStockColumn, OnOrderColumn)
                    .AddGroup("Treatment", TreatmentRequiredColumn, TreatmentOnOrderColumn)
                    .AddGroup("Allocated", AllocatedColumn, IssuedColumn);
        }

		protected override void SelectItems(CoreRow[] rows)
		{
			base.SelectItems(rows);

            // A null or empty selection disables all five buttons; any selected row enables them
            // all.
            ArchiveButton.IsEnabled = CreateOrder.IsEnabled = CreatePickingList.IsEnabled = ConsolidateHoldings.IsEnabled = AutoAllocate.IsEnabled = rows?.Any() == true;
        }

        /// <summary>
        /// Builds the per-row action menu. Stock views and the purchase order submenu are added
        /// only for users who may view stock movements, and the submenu is filled in the
        /// background.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            // No menu is built for a null row.
            if (row == null)
                return;

            column.AddItem("Allocate Stock", PRS.Shared.Lucide.boxes, AllocateStock_Clicked);
            
            column.AddSeparator();

            column.AddItem("Substitute Item", PRS.Shared.Lucide.refresh_cw, SubstituteItem_Clicked);

            // Enable 'Convert Dimensions' if the job Requi Item's unit has conversions defined
            if (!string.IsNullOrWhiteSpace(row.Get<JobRequisitionItem, string>(x => x.Dimensions.Unit.Conversion, true)))
            {
                column.AddItem("Convert Dimensions", PRS.Shared.Lucide.arrow_right_left, ConvertDimensions_Clicked);
            }

            column.AddItem("Split Line", PRS.Shared.Lucide.split, SplitLine_Clicked);

            // Holdings, movements and purchase order lookups appear only for users allowed to view
            // stock movements.
            if (Security.CanView<StockMovement>())
            {
                column.AddSeparator();

                column.AddItem("View Holdings", PRS.Shared.Lucide.warehouse, ViewStockHoldings);
                column.AddItem("View Stock Movements", PRS.Shared.Lucide.forklift, ViewStockMovements);
                
                // The order submenu starts with a disabled 'Loading...' entry, which is replaced
                // when the allocation query returns.
                var viewOrder = column.AddItem("View Purchase Order", PRS.Shared.Lucide.shopping_cart, null);
                viewOrder.AddItem("Loading...", null, null, false);

                // No need to track status of the task, it's just loading data to the UI
#pragma warning disable CA2008
                Task.Run(() =>
                {
                    // Finds purchase orders through allocations that point at this requisition
                    // line, giving one tuple of order ID, PO number and supplier name per
                    // allocation.
                    var clt = Client.Query<PurchaseOrderItemAllocation>(Filter<PurchaseOrderItemAllocation>.Where(x => x.JobRequisitionItem.ID).IsEqualTo(
                                                                        row.Get<JobRequisitionItem, Guid>(x => x.ID, true)),
                                                        Columns.None<PurchaseOrderItemAllocation>()
                                                        .Add(x => x.Item.PurchaseOrder.ID)
                                                        .Add(x => x.Item.PurchaseOrder.PONumber)
                                                        .Add(x => x.Item.PurchaseOrder.Supplier.Name));
                    return clt.ToTuples<PurchaseOrderItemAllocation, Guid, string, string>(x => x.Item.PurchaseOrder.ID, x => x.Item.PurchaseOrder.PONumber, x => x.Item.PurchaseOrder.Supplier.Name).ToArray();
                }).ContinueWith((orders) =>
                {
                    // The continuation runs on the synchronisation context that was current when
                    // BuildMenu ran, so the submenu is changed on that thread; the placeholder is
                    // cleared first.
                    viewOrder.Items.Clear();

                    if (orders.Result.Length > 0)
                    {
                        foreach (var order in orders.Result)
                        {
                            // Allocations with an empty order ID get no entry; when no allocations
                            // come back at all, the submenu is disabled instead.
                            if (order.Item1 != Guid.Empty)
                            {
                                viewOrder.AddItem(order.Item2 + ": " + order.Item3, PRS.Shared.Lucide.shopping_cart, order.Item1, ViewPurchaseOrder);
                            }
                        }
                    }
                    else
                    {
                        viewOrder.IsEnabled = false;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            }
#pragma warning restore CA2008
        }

        /// <summary>
        /// After confirmation, converts the line's dimensions, quantity and unit cost in place
        /// inside a progress window, and saves only if ConvertDimensions returns true. The row is
        /// reloaded either way.
        /// </summary>
        void ConvertDimensions_Clicked(CoreRow row)
        {
            var jri = row?.ToObject<JobRequisitionItem>();
            if (jri == null)
                return;

			if (MessageWindow.ShowOKCancel("Standardise Dimensions?", "Standardise Dimensions"))
            {
                Progress.ShowModal("Standardising Dimensions", (progress) =>
                {
                    if (PRSDimensionUtils.DimensionUtils.ConvertDimensions(jri, x => x.Dimensions, x => x.Qty, x => x.UnitCost, Client<ProductDimensionUnit>.Provider))
                    {
                        Client.Save(jri, "Converted Dimensions in Reservation Management Screen");
                    }
                });
                RefreshRows(row);
            }
        }

        /// <summary>
        /// Opens the holdings window for this line. Each time the window raises
        /// OnHoldingsReviewRefresh, the line is re-read by ID with the grid's DataColumns, and the
        /// row and the captured jri are replaced. If the line no longer comes back, the row stays
        /// unchanged.
        /// </summary>
        void AllocateStock_Clicked(CoreRow row)
        {
            if (row == null)
                return;

            var jri = row.ToObject<JobRequisitionItem>();

            var holdings = new ReservationManagementHoldingsWindow(jri, CompanyDefaultStyle) { Owner = Application.Current.MainWindow };
            holdings.OnHoldingsReviewRefresh += () =>
            {
                var data = Client.Query<JobRequisitionItem>(Filter<JobRequisitionItem>.Where(x => x.ID).IsEqualTo(jri.ID), DataColumns()).ToObjects<JobRequisitionItem>().FirstOrDefault();
                if (data != null)
                {
                    jri = data;
                    UpdateRow(row, jri);
                }
            };
            holdings.ShowDialog();
        }

        /// <summary>
        /// Opens the substitution window with the user settings and reloads this row only when the
        /// window returns true.
        /// </summary>
        void SubstituteItem_Clicked(CoreRow row)
        {
            var jri = row?.ToObject<JobRequisitionItem>();
            if (jri == null)
                return;

            var window = new ReservationManagementSubstitutionWindow(jri, UserSettings)
            {
                Owner = Application.Current.MainWindow
            };
            if (window.ShowDialog() == true)
            {
                RefreshRows(row);
            }
        }

        /// <summary>
        /// Rejects a split with a warning when the line is already reserved (Allocated + Issued ≥
        /// Qty), has anything on order, or is fully in stock. The checks run in that order, so only
        /// the first problem is shown. Qty 10 with Allocated 4, Issued 2, OnOrder 0 and InStock 5
        /// passes all three.
        /// </summary>
        bool CheckValidAction(JobRequisitionItem item)
        {
            bool valid = true;

            if (item.Allocated + item.Issued >= item.Qty)
            {
                MessageWindow.ShowMessage("Item has already been reserved!", "Error", MessageWindow.WarningImage);
                return false;
            }

            if (item.OnOrder > 0)
            {
                MessageWindow.ShowMessage("Item is already on order!", "Error", MessageWindow.WarningImage);
                return false;
            }

            if (item.InStock >= item.Qty)
            {
                MessageWindow.ShowMessage("Item is already in stock!", "Error", MessageWindow.WarningImage);
                return false;
            }

            return valid;
        }

        /// <summary>
        /// Turns one line into two: the original keeps oldItemQty and a new line with the same job,
        /// requisition, product, dimensions and style gets newItemQty. Both get the old notes plus
        /// the given text on a new line, and both are saved together before the whole grid is
        /// refreshed.
        /// </summary>
        void SplitLine(JobRequisitionItem item, double oldItemQty, double newItemQty, string notes)
        {
            List<JobRequisitionItem> list = [];
            var split = new JobRequisitionItem();
            split.Job.CopyFrom(item.Job);
            split.Requisition.ID = item.Requisition.ID;
            split.Requisition.Job.ID = item.Requisition.Job.ID;
            split.Product.ID = item.Product.ID;
            split.Dimensions.CopyFrom(item.Dimensions, false);
            split.Style.ID = item.Style.ID;
            split.Notes = item.Notes + Environment.NewLine + notes;
            item.Notes = split.Notes;
            item.Qty = oldItemQty;
            split.Qty = newItemQty;

            list.Add(split);
            list.Add(item);
            Client.Save(list, "Split lines from Job Requi Item Review Dashboard");

            MessageWindow.ShowMessage($"Line split - original line Qty is now {item.Qty}. New line Qty is {split.Qty}", "Lines split");
            Refresh();
        }

        /// <summary>
        /// The split amount starts at Qty − InStock: Qty 10 with InStock 3 offers 7, and confirming
        /// 4 leaves the original at 6 and the new line at 4.
        /// </summary>
        void SplitLine_Clicked(CoreRow row)
        {
            if (row == null)
                return;

			var item = row.ToObject<JobRequisitionItem>();
            if (CheckValidAction(item))
            {
                var quantity = item.Qty - item.InStock;
                if (DoubleEdit.Execute("Enter amount to split", 1, quantity, 2, ref quantity))
                {
                    SplitLine(item, item.Qty - quantity, quantity, "Line split");
                }
            }
        }

        /// <summary>
        /// Asks about each line that is not fully covered (Allocated + Issued &lt; Qty), while
        /// covered lines are archived without a prompt. The Skip button appears only when more than
        /// one line is being archived. Cancel at any prompt abandons the whole run with nothing
        /// saved. Returns true only when something was saved.
        /// </summary>
        static bool Archive(IEnumerable<JobRequisitionItem> items)
        {
            var reqis = items.AsIList<JobRequisitionItem>();
            var toArchive = new List<JobRequisitionItem>();
            foreach (var item in reqis)
            {
                if (item.Allocated + item.Issued < item.Qty)
                {
                    var message = MessageWindow.New()
                        .Message($"Requisition item for requisition {item.Requisition.Number} is not fully allocated; " +
                                    $"Are you sure you wish to archive this item?")
                        .Title("Confirm Archive")
                        .AddYesButton("Archive");
                    if (reqis.Count > 1)
                    {
                        message.AddNoButton("Skip");
                    }
                    var result = message.AddCancelButton("Cancel").Display().Result;
                    if (result == MessageWindowResult.Cancel)
                    {
                        return false;
                    }
                    // Any answer other than Yes, such as Skip, leaves this line out and moves on
                    // to the next one.
                    if (result != MessageWindowResult.Yes)
                        continue;
                }
                toArchive.Add(item);
            }

            // When every line was skipped, the user is told so and false is returned.
            if (toArchive.Count == 0)
            {
                MessageWindow.ShowMessage("No items archived.", "Cancelled");
                return false;
            }

            foreach (var item in toArchive)
            {
                // Each archived line gets the current time and a note naming the employee and the
                // date in dd MMM yy form.
                item.Archived = DateTime.Now;
                item.Notes = item.Notes + Environment.NewLine + "Line marked as Archived by " + App.EmployeeName + " on " + DateTime.Now.ToString("dd MMM yy");
            }

            Client.Save(toArchive, "Updated From Job Requisition Review Dashboard");

            return true;
        }

        /// <summary>
        /// Passes the selected rows to Archive and returns its result.
        /// </summary>
        bool ArchiveButton_Clicked(Button _btn, CoreRow[] rows)
        {
            return Archive(rows.ToObjects<JobRequisitionItem>());
        }

        /// <summary>
        /// Single-row form of archiving, which refreshes the whole grid only when Archive saved the
        /// line.
        /// </summary>
        void Archive_Clicked(CoreRow row)
        {
            if (row == null)
                return;

            var item = row.ToObject<JobRequisitionItem>();
            if (Archive(item.One()))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Loads the order with the editor's columns and shows it in the supplier order editor;
        /// returns quietly if no order has that ID. Confirming the dialog refreshes the whole grid.
        /// </summary>
        void ViewPurchaseOrder(Guid id)
        {
            var purchaseOrder = Client.Query<PurchaseOrder>(
                                    Filter<PurchaseOrder>.Where(x => x.ID).IsEqualTo(id),
                                        DynamicGridUtils.LoadEditorColumns(Columns.None<PurchaseOrder>())).ToObjects<PurchaseOrder>().FirstOrDefault();

            if (purchaseOrder == null)
                return;

            var editor = new DynamicEditorForm();
            editor.Title = "View Purchase Order Details";
            editor.Form.DisableOKIfUnchanged = true;
            editor.Form.SetLayoutType<VerticalDynamicEditorGridLayout>();
            new SupplierPurchaseOrders().InitialiseEditorForm(editor, new[] { purchaseOrder });

            // Print button that opens the report menu for this order's ID.
            var reportButton = new System.Windows.Controls.Button
            {
                Content = new Image()
                {
                    Source = PRS.Shared.Lucide.printer
                },
                Command = new Microsoft.Xaml.Behaviors.Core.ActionCommand(() => ShowReports(id)),
                Width = 40
            };
            editor.Form.AddButton(reportButton);

            // Any edit on the form disables the print button for the rest of the dialog.
            editor.Form.OnChanged += (o, e) =>
            {
                reportButton.IsEnabled = false;
            };

            if (editor.ShowDialog() == true)
            {
                Refresh();
            }
        }

        /// <summary>
        /// Builds a data model filtered to one order and fills a context menu with its 'Purchase
        /// Orders' reports; design entries depend on the CanDesignReports permission. An empty menu
        /// gets a single disabled 'No reports' entry.
        /// </summary>
        static void ShowReports(Guid id)
        {
            var datamodel = new AutoDataModel<PurchaseOrder>(FilterBuilder.IsEqualTo<PurchaseOrder, Guid>(Filter<PurchaseOrder>.Where(x => x.ID), id));
            var menu = new System.Windows.Controls.ContextMenu();
            ReportUtils.LoadReports("Purchase Orders", datamodel, columns: Columns.None<ReportTemplate>()
                            .Add(x => x.ID)
                            .Add(x => x.Name));
            ReportUtils.PopulateMenu(menu, "Purchase Orders", datamodel, allowdesign: Security.IsAllowed<CanDesignReports>());
            if (menu.Items.Count == 0)
            {
                menu.AddItem("No reports", null, null, false);
            }
            menu.IsOpen = true;
        }

        /// <summary>
        /// Reads every movement for the line, groups them into holdings and shows them in a list
        /// grid. The grid's options are cleared and its columns replaced by location, style, unit
        /// size, units and average cost.
        /// </summary>
        void ViewStockHoldings(CoreRow row)
        {
            if (row == null)
                return;

            var id = row.Get<JobRequisitionItem, Guid>(x => x.ID, true);

            var data = Client.Query<StockMovement>(FilterBuilder.IsEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID), id),
                Columns.None<StockMovement>()
                    .Add(x => x.ID)
                    .Add(x => x.Location.ID).Add(x => x.Location.Code).Add(x => x.Location.Description)
                    .Add(x => x.Style.ID).Add(x => x.Style.Code).Add(x => x.Style.Description)
                    .AddDimensionsColumns(x => x.Dimensions).Add(x => x.Units).Add(x => x.Cost)
                ).ToObjects<StockMovement>();

            var holdings = data.GroupMovements();

            var grid = new DynamicItemsListGrid<StockHolding>() { Items = holdings };
            grid.Reconfigure((options) =>
            {
                options.Clear();
            });
            grid.ColumnsLoaded += (sender, args) =>
            {
                args.ColumnGroupings.Clear();
                args.Columns.Clear();

                args.Add<StockHolding>(x => x.Location.Code, 150, "Location");
                args.Add<StockHolding>(x => x.Style.Code, 150, "Style Code");
                args.Add<StockHolding>(x => x.Style.Description, caption: "Style");
                args.Add<StockHolding>(x => x.Dimensions.UnitSize, 150, "Unit Size");
                args.Add<StockHolding>(x => x.Units);
                args.Add<StockHolding>(x => x.AverageValue, caption: "Cost $");
            };

            DynamicGridUtils.CreateGridWindow("Stock Holdings", grid).ShowDialog();
        }

        /// <summary>
        /// Uses the registered StockMovement grid type if one is found, or else a plain data grid
        /// with column selection; either way its filter is fixed to movements of this line.
        /// </summary>
        void ViewStockMovements(CoreRow row)
        {
            if (row == null)
                return;

            var requiID = row.Get<JobRequisitionItem, Guid>(x => x.ID, true);

            DynamicDataGrid<StockMovement> grid;
            if (DynamicGridUtils.TryFindDynamicGrid(typeof(DynamicDataGrid<>), typeof(StockMovement), out Type gridType))
            {
                grid = Activator.CreateInstance(gridType) as DynamicDataGrid<StockMovement>;
            }
            else
            {
                grid = new DynamicDataGrid<StockMovement>();
                grid.OnReconfigure += (options) =>
                {
                    options.SelectColumns = true;
                };
                grid.Reconfigure();
            }

            grid.OnDefineFilter += (_) => FilterBuilder.IsEqualTo<StockMovement, Guid>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID), requiID);

            DynamicGridUtils.CreateGridWindow("Stock movements", grid).ShowDialog();
        }

        /// <summary>
        /// Loads the lines under the fixed filters and computes the calculated quantity columns on
        /// the client. The table or the exception is reported through action, not thrown.
        /// </summary>
        protected override void Reload(Filters<JobRequisitionItem> criteria, Columns<JobRequisitionItem> columns, ref SortOrder<JobRequisitionItem> sort, CancellationToken token, Action<CoreTable?, Exception?> action)
        {
            // Calculated columns are removed from the server query and filled in below; any the
            // returned table lacks are added back as empty columns before the values are set.
            var calculatedColumns = columns.Where(x => x.PropertyDefinition.IsCalculated).ToArray();
            foreach (var column in calculatedColumns)
            {
                columns.Remove(column.Property);
            }

            // The Filter property, when set, narrows the grid further on top of the fixed filters.
            if (Filter != null)
            {
                criteria.Add(Filter);
            }
            // Only lines of approved requisitions that are neither archived nor cancelled are
            // loaded.
            criteria.Add(FilterBuilder.IsNotEqualTo<JobRequisitionItem, DateTime>(Filter<JobRequisitionItem>.Where(x => x.Requisition.Approved), DateTime.MinValue));
            criteria.Add(FilterBuilder.IsEqualTo<JobRequisitionItem, DateTime>(Filter<JobRequisitionItem>.Where(x => x.Archived), DateTime.MinValue));
            criteria.Add(FilterBuilder.IsEqualTo<JobRequisitionItem, DateTime>(Filter<JobRequisitionItem>.Where(x => x.Cancelled), DateTime.MinValue));

            // Requisitions on Completed or Cancelled Jobs shouldn't show in the review dashboard
            criteria.Add(FilterBuilder.IsEqualTo<JobRequisitionItem, bool>(Filter<JobRequisitionItem>.Where(x => x.Job.JobStatus.Active), true));
            
            criteria.Add(FilterComponent.GetFilter());

            // Whatever sort was asked for is replaced: lines are ordered by requisition number,
            // highest first.
            sort = new SortOrder<JobRequisitionItem>(x => x.Requisition.Number, SortDirection.Descending);

            try
            {
                Columns.None<JobRequisitionItem>().AddRange(columns).AddRange(calculatedColumns);
                // These sets map calculated properties to the extra query each one needs; a query
                // is added only when at least one requested calculated column is in its set.
                var movementsColumns = new[] { new Column<JobRequisitionItem>(x => x.InStock), new Column<JobRequisitionItem>(x => x.Issued), new Column<JobRequisitionItem>(x => x.TotalIssued), new Column<JobRequisitionItem>(x => x.Allocated), new Column<JobRequisitionItem>(x => x.TotalAllocated), new Column<JobRequisitionItem>(x => x.TreatmentRequired) }.Select(x => x.Property).ToHashSet();
                var poiaColumns = new[] { new Column<JobRequisitionItem>(x => x.OnOrder), new Column<JobRequisitionItem>(x => x.TotalOrders), new Column<JobRequisitionItem>(x => x.Allocated), new Column<JobRequisitionItem>(x => x.TotalAllocated), new Column<JobRequisitionItem>(x => x.TreatmentRequired) }.Select(x => x.Property).ToHashSet();
                var allPOIAColumns = new[] { new Column<JobRequisitionItem>(x => x.PurchaseOrderNumbers) }.Select(x => x.Property).ToHashSet();
                var poItemColumns = new[] { new Column<JobRequisitionItem>(x => x.GeneralOrder) }.Select(x => x.Property).ToHashSet();
                var pickingListItemColumns = new[] { new Column<JobRequisitionItem>(x => x.PickRequested) }.Select(x => x.Property).ToHashSet();

                List<IKeyedQueryDef> queries = [];

                // The movement and per-line allocation queries reuse these combined criteria
                // through an in-query on JobRequisitionItem.ID, so they only cover lines this load
                // returns.
                queries.Add(new KeyedQueryDef<JobRequisitionItem>(criteria.Combine(), columns, sort));

                if (calculatedColumns.Any(x => movementsColumns.Contains(x.Property)))
                {
                    queries.Add(new KeyedQueryDef<StockMovement>(
                        FilterBuilder.InQuery<StockMovement, Guid, JobRequisitionItem>(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID),
                            criteria.Combine(), x => x.ID),
                        Columns.None<StockMovement>()
                            .Add(x => x.JobRequisitionItem.ID)
                            .Add(x => x.Style.ID)
                            .Add(x => x.Units).Add(x => x.Qty).Add(x => x.Issued)
                            .Add(x => x.Type)));
                }
                // When PurchaseOrderNumbers is wanted, allocations are loaded including received
                // ones, with received date and PO number; otherwise, if another order figure is
                // wanted, only unreceived allocations are loaded. It is an if/else, so at most one
                // runs, and both are read back through GetOrDefault<PurchaseOrderItemAllocation>.
                var anyPOIAJoin = calculatedColumns.Any(x => allPOIAColumns.Contains(x.Property));
                if (anyPOIAJoin)
                {
                    queries.Add(new KeyedQueryDef<PurchaseOrderItemAllocation>(FilterBuilder.InQuery<PurchaseOrderItemAllocation, Guid, JobRequisitionItem>(Filter<PurchaseOrderItemAllocation>.Where(x => x.JobRequisitionItem.ID), criteria.Combine(), x => x.ID),
                        Columns.None<PurchaseOrderItemAllocation>()
                            .Add(x => x.JobRequisitionItem.ID)
                            .Add(x => x.Quantity)
                            .Add(x => x.Item.Product.ID)
                            .Add(x => x.Item.ReceivedDate)
                            .Add(x => x.Item.PurchaseOrder.PONumber)));
                }
                else if (calculatedColumns.Any(x => poiaColumns.Contains(x.Property)))
                {
                    queries.Add(new KeyedQueryDef<PurchaseOrderItemAllocation>(FilterBuilder.InQuery<PurchaseOrderItemAllocation, Guid, JobRequisitionItem>(Filter<PurchaseOrderItemAllocation>.Where(x => x.JobRequisitionItem.ID), criteria.Combine(), x => x.ID)
                                                                                .And(x => x.Item.ReceivedDate).IsEqualTo((DateTime?)null),
                                                                            Columns.None<PurchaseOrderItemAllocation>().Add(x => x.JobRequisitionItem.ID)
                                                                                                                       .Add(x => x.Quantity)
                                                                                                                       .Add(x => x.Item.Product.ID)));
                }
                
                if (calculatedColumns.Any(x => poItemColumns.Contains(x.Property)))
                {
                    // General orders are counted per product: unallocated quantity on unreceived
                    // order items with no job, plus unreceived allocations with no job and no
                    // requisition line, keyed 'General Allocations' to keep them apart from
                    // per-line allocations.
                    queries.Add(new KeyedQueryDef<PurchaseOrderItem>(FilterBuilder.IsEqualTo<PurchaseOrderItem, Guid>(Filter<PurchaseOrderItem>.Where(x => x.Job.ID), Guid.Empty)
                                                                     .And(x => x.ReceivedDate).IsEqualTo((DateTime?)null), 
                                                                Columns.None<PurchaseOrderItem>()
                                                                    .Add(x => x.Unallocated).Add(x => x.Product.ID)));
                    queries.Add(new KeyedQueryDef<PurchaseOrderItemAllocation>("General Allocations",
                                                            FilterBuilder.IsEqualTo<PurchaseOrderItemAllocation, Guid>(Filter<PurchaseOrderItemAllocation>.Where(x => x.Job.ID), Guid.Empty)
                                                                .And(x => x.JobRequisitionItem.ID).IsEqualTo(Guid.Empty)
                                                                .And(x => x.Item.ReceivedDate).IsEqualTo((DateTime?)null),
                                                            Columns.None<PurchaseOrderItemAllocation>()
                                                                .Add(x => x.Quantity)
                                                                .Add(x => x.Item.Product.ID)));
                }

                if (calculatedColumns.Any(x => pickingListItemColumns.Contains(x.Property)))
                {
                    // Picking list items are counted only while their list's StockUpdated is still
                    // DateTime.MinValue.
                    queries.Add(new KeyedQueryDef<PickingListItem>(FilterBuilder.IsEqualTo<PickingListItem, DateTime>(Filter<PickingListItem>.Where(x => x.PickingList.StockUpdated), DateTime.MinValue),
                        Columns.None<PickingListItem>().Add(x => x.JobRequisitionItem.ID).Add(x => x.Quantity)));
                }

                // All queries go to the server in one QueryMultiple call.
                var results = Client.QueryMultiple(queries);

                var items = results.Get<JobRequisitionItem>();

                var movements = results.GetOrDefault<StockMovement>();
                // Column indices fall back to −1 when a query was not run; the lookup dictionary
                // is then null, and each row uses an empty list.
                var c_Movements_JRI_ID = movements?.GetColumnIndex<StockMovement>(x => x.JobRequisitionItem.ID) ?? -1;
                var c_Movements_Qty = movements?.GetColumnIndex<StockMovement>(x => x.Qty) ?? -1;
                var c_Movements_StyleID = movements?.GetColumnIndex<StockMovement>(x => x.Style.ID) ?? -1;
                var c_Movements_Units = movements?.GetColumnIndex<StockMovement>(x => x.Units) ?? -1;
                var c_Movements_Type = movements?.GetColumnIndex<StockMovement>(x => x.Type) ?? -1;
                var c_Movements_Issued = movements?.GetColumnIndex<StockMovement>(x => x.Issued) ?? -1;
                var movementsJRIs = movements?.Rows.Select(x => new
                {
                    JriID = x.Get<Guid>(c_Movements_JRI_ID, true),
                    StyleID = x.Get<Guid>(c_Movements_StyleID, true),
                    Qty = x.Get<double>(c_Movements_Qty, true),
                    Units = x.Get<double>(c_Movements_Units, true),
                    Issued = x.Get<double>(c_Movements_Issued, true),
                    Type = x.Get<StockMovementType>(c_Movements_Type, true),
                }).GroupByDictionary(x => x.JriID);

                var allocations = results.GetOrDefault<PurchaseOrderItemAllocation>();
                var c_Allocations_JRI_ID = allocations?.GetColumnIndex<PurchaseOrderItemAllocation>(x => x.JobRequisitionItem.ID) ?? -1;
                var c_Allocations_Quantity = allocations?.GetColumnIndex<PurchaseOrderItemAllocation>(x => x.Quantity) ?? -1;
                var c_Allocations_ItemProductID = allocations?.GetColumnIndex<PurchaseOrderItemAllocation>(x => x.Item.Product.ID) ?? -1;
                var c_Allocations_ItemReceivedDate = allocations?.GetColumnIndex<PurchaseOrderItemAllocation>(x => x.Item.ReceivedDate) ?? -1;
                var c_Allocations_ItemPurchaseOrderPONumber = allocations?.GetColumnIndex<PurchaseOrderItemAllocation>(x => x.Item.PurchaseOrder.PONumber) ?? -1;
                var allocationJRIs = allocations?.Rows.Select(x => new
                {
                    JriID = x.Get<Guid>(c_Allocations_JRI_ID, true),
                    Quantity = x.Get<double>(c_Allocations_Quantity, true),
                    ProductID = x.Get<Guid>(c_Allocations_ItemProductID, true),
                    ReceivedDate = x.Get<DateTime>(c_Allocations_ItemReceivedDate, true),
                    PONumber = x.Get<string>(c_Allocations_ItemPurchaseOrderPONumber, true),
                }).GroupByDictionary(x => x.JriID);
                // Order items and general allocations are grouped by product, picking list items
                // by requisition line; missing results become empty dictionaries.
                var poItems = results.GetObjectsOrDefault<PurchaseOrderItem>()?.GroupByDictionary(x => x.Product.ID) ?? [];
                var poAllocations = results.GetOrDefault("General Allocations")?.ToObjects<PurchaseOrderItemAllocation>()?.GroupByDictionary(x => x.Item.Product.ID) ?? [];
                var olPickingListItems = results.GetObjectsOrDefault<PickingListItem>()?.GroupByDictionary(x => x.JobRequisitionItem.ID) ?? [];

                // Support querying of additional fields not included in the main query's DataColumns
                foreach (var col in calculatedColumns)
                {
                    if (!items.HasColumn(col.Property))
                    {
                        items.AddColumn(col.Type, col.Property);
                    }
                }

                // Writes a value only when the column exists in the table, so calculated columns
                // the view did not request stay untouched.
                void SetValue<T>(CoreRow row, int column, T value)
                {
                    if (column != -1)
                        row.Set<T>(column, value);
                }

#pragma warning disable CA2040
                var c_ID = items.GetColumnIndex<JobRequisitionItem>(x => x.ID);
                var c_Style_ID = items.GetColumnIndex<JobRequisitionItem>(x => x.Style.ID);
                var c_Product_ID = items.GetColumnIndex<JobRequisitionItem>(x => x.Product.ID);
                var c_Dimensions_Value = items.GetColumnIndex<JobRequisitionItem>(x => x.Dimensions.Value);
                var c_Cancelled = items.GetColumnIndex<JobRequisitionItem>(x => x.Cancelled);
                var c_Archived = items.GetColumnIndex<JobRequisitionItem>(x => x.Archived);
                var c_Qty = items.GetColumnIndex<JobRequisitionItem>(x => x.Qty);
                var c_Dimensions = items.GetDimensionsFilterColumnIndices<JobRequisitionItem>(x => x.Dimensions);

                var c_InStock = items.GetColumnIndex<JobRequisitionItem>(x => x.InStock);
                var c_Issued = items.GetColumnIndex<JobRequisitionItem>(x => x.Issued);
                var c_OnOrder = items.GetColumnIndex<JobRequisitionItem>(x => x.OnOrder);
                var c_TotalOrders = items.GetColumnIndex<JobRequisitionItem>(x => x.TotalOrders);
                var c_Allocated = items.GetColumnIndex<JobRequisitionItem>(x => x.Allocated);
                var c_Status = items.GetColumnIndex<JobRequisitionItem>(x => x.Status);

                var c_TotalQty = items.GetColumnIndex<JobRequisitionItem>(x => x.TotalQty);
                var c_GeneralOrder = items.GetColumnIndex<JobRequisitionItem>(x => x.GeneralOrder);

                var c_TreatmentRequired = items.GetColumnIndex<JobRequisitionItem>(x => x.TreatmentRequired);
                var c_TreatmentOnOrder = items.GetColumnIndex<JobRequisitionItem>(x => x.TreatmentOnOrder);
                var c_PickRequested = items.GetColumnIndex<JobRequisitionItem>(x => x.PickRequested);

                var c_TotalIssued = items.GetColumnIndex<JobRequisitionItem>(x => x.TotalIssued);
                var c_TotalAllocated = items.GetColumnIndex<JobRequisitionItem>(x => x.TotalAllocated);
                var c_PurchaseOrderNumbers = items.GetColumnIndex<JobRequisitionItem>(x => x.PurchaseOrderNumbers);

                foreach (var row in items.Rows)
                {
                    var jriID = row.Get<Guid>(c_ID, true);
                    var styleID = row.Get<Guid>(c_Style_ID, true);
                    var productID = row.Get<Guid>(c_Product_ID, true);
                    var size = row.Get<double>(c_Dimensions_Value, true);
                    var cancelled = row.Get<DateTime>(c_Cancelled, true);
                    var archived = row.Get<DateTime>(c_Archived, true);
                    var qty = row.Get<double>(c_Qty, true);

                    var jriStock = movementsJRIs?.GetValueOrDefault(jriID) ?? [];
                    var jriOnPO = allocationJRIs?.GetValueOrDefault(jriID) ?? [];
                    // With the wider allocation query, received allocations are dropped here so
                    // the figures match the unreceived-only query; the PO number list below still
                    // uses all of them.
                    if (anyPOIAJoin)
                    {
                        jriOnPO = jriOnPO.Where(x => x.ReceivedDate == DateTime.MinValue).ToList();
                    }

                    var pois = poItems.GetValueOrDefault(productID) ?? [];
                    var polis = poAllocations.GetValueOrDefault(productID) ?? [];

                    var conversion = row.ToDimensions<StockDimensions>(c_Dimensions);

                    var plis = olPickingListItems.GetValueOrDefault(jriID) ?? [];

                    double issued, inStock, onOrder, reqAllocated, totalOrders, required, gaQty;
                    var gaOrder = 0d;
                    // When the unit has a conversion, movement and allocation quantities are
                    // divided by the dimensions value to give item counts, so a size of 2.4 and a
                    // movement Qty of 12 give 5. Otherwise Units and Quantity are summed as they
                    // are.
                    if (PRSDimensionUtils.DimensionUtils.HasConversion(conversion, Client<ProductDimensionUnit>.Provider))
                    {
                        // issued sums all of the line's movements, inStock only receipts in the
                        // line's style, reqAllocated allocations on the line's product, onOrder
                        // all allocations, and totalOrders same-style movements plus reqAllocated
                        // minus onOrder.
                        issued = jriStock.Sum(x => x.Qty) / size;
                        inStock = jriStock.Where(x => x.Type == StockMovementType.Receipt && x.StyleID == styleID).Sum(x => x.Qty) / size;
                        reqAllocated = jriOnPO.Where(x => x.ProductID == productID).Sum(x => x.Quantity) / size;
                        onOrder = jriOnPO.Sum(x => x.Quantity) / size;
                        totalOrders = jriStock.Where(x => x.StyleID == styleID).Sum(x => x.Qty) / size + reqAllocated - onOrder;
                        if (c_GeneralOrder != -1)
                        {
                            // Both the unallocated PO quantity and the general allocations are
                            // divided by size.
                            gaOrder = (pois.Sum(x => x.Unallocated) + polis.Sum(x => x.Quantity)) / size;
                        }
                        gaQty = plis.Sum(x => x.Quantity) / size;
                    }
                    else
                    {
                        issued = jriStock.Sum(x => x.Units);
                        inStock = jriStock.Where(x => x.Type == StockMovementType.Receipt && x.StyleID == styleID).Sum(x => x.Units);
                        reqAllocated = jriOnPO.Where(x => x.ProductID == productID).Sum(x => x.Quantity);
                        onOrder = jriOnPO.Sum(x => x.Quantity);
                        totalOrders = jriStock.Where(x => x.StyleID == styleID).Sum(x => x.Units) + reqAllocated - onOrder;
                        if (c_GeneralOrder != -1)
                        {
                            gaOrder = pois.Sum(x => x.Unallocated) + polis.Sum(x => x.Quantity);
                        }
                        gaQty = plis.Sum(x => x.Quantity);
                    }

                    // Movements of 8, of which 6 are same-style, with 3 allocated on the same
                    // product give allocated 3 − 3 = 0, totalOrders 6 + 3 − 3 = 6 and required 8 −
                    // 6 − 0 = 2.
                    var allocated = onOrder - reqAllocated;
                    required = issued - totalOrders - allocated;

                    // Unit totals multiply back by the dimensions value, so qty 5 at size 2.4
                    // gives 12.
                    var totalQty = qty * size;
                    var issuedUnits = inStock * size;
                    var allocatedUnitsByJRI = totalOrders * size;

                    var poiaPONumbers = c_PurchaseOrderNumbers != -1 ? string.Join(',', allocationJRIs?.GetValueOrDefault(jriID)?.Select(x => x.PONumber) ?? []) : "";

                    JobRequisitionItemStatus status;
                    // Status is the first match in this order: cancelled, archived, inStock ≥ Qty,
                    // inStock + totalOrders ≥ Qty, inStock + issued ≥ Qty, else NoItems. Qty 10
                    // with inStock 4 and totalOrders 7 gives OnOrder.
                    if (cancelled != DateTime.MinValue)
                    {
                        status = JobRequisitionItemStatus.Cancelled;
                    }
                    else if (archived != DateTime.MinValue)
                    {
                        status = JobRequisitionItemStatus.Archived;
                    }
                    else if (inStock >= qty)
                    {
                        status = JobRequisitionItemStatus.InStock;
                    }
                    else if (inStock + totalOrders >= qty)
                    {
                        status = JobRequisitionItemStatus.OnOrder;
                    }
                    else if (inStock + issued >= qty)
                    {
                        status = JobRequisitionItemStatus.Allocated;
                    }
                    else
                    {
                        status = JobRequisitionItemStatus.NoItems;
                    }

                    // The computed values land under these columns: InStock gets issued, Issued
                    // gets inStock, OnOrder gets reqAllocated, TotalOrders gets onOrder, Allocated
                    // gets totalOrders, TreatmentRequired gets required, TreatmentOnOrder gets
                    // allocated and PickRequested gets the open picking quantity.
                    SetValue(row, c_InStock, issued);
                    SetValue(row, c_Issued, inStock);
                    SetValue(row, c_OnOrder, reqAllocated);
                    SetValue(row, c_TotalOrders, onOrder);
                    SetValue(row, c_Allocated, totalOrders);
                    SetValue(row, c_Status, status);

                    SetValue(row, c_TotalQty, totalQty);
                    SetValue(row, c_GeneralOrder, gaOrder);

                    SetValue(row, c_TreatmentRequired, required);
                    SetValue(row, c_TreatmentOnOrder, allocated);
                    SetValue(row, c_PickRequested, gaQty);

                    SetValue(row, c_TotalIssued, issuedUnits);
                    SetValue(row, c_TotalAllocated, allocatedUnitsByJRI);
                    SetValue(row, c_PurchaseOrderNumbers, poiaPONumbers);
                }
#pragma warning restore CA2040

                // The finished table is handed to action; on any exception, action gets null and
                // the exception instead.
                action(items, null);
            }
            catch (Exception e)
            {
                action(null, e);
            }
        }

    }
}
