/*
 * Builds a per-job material summary grid: for the job set as Master it loads JobMaterial rows and
 * merges those with the same product, plus style and dimensions when those columns are visible,
 * into one row. Reload sums the demand and supply columns of each group and derives the job
 * shortage. It then adds free stock on hand and free stock on order from holdings, purchase order
 * items and allocations, and derives the stock shortage. Double-clicking a quantity cell, or
 * picking the matching row menu item, opens a popup grid listing the records behind that number.
 * Edit buttons release this job's stock holdings back to free stock, cancel outstanding
 * requisitions, or start a purchase order from the selected rows.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using PRS.Shared;
using PrivaTor.Panels.Jobs.Summary;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Grid of merged JobMaterial rows for one Master job; also acts as a master/detail child and a
    /// data model source.
    /// </summary>
    internal class JobSummaryGrid : DynamicDataGrid<JobMaterial>, IMasterDetailControl<Job, JobMaterial>,
        IDataModelSource
    {
        /// <summary>
        /// Grid rendering component whose only change is tinting the two shortage cells.
        /// </summary>
        [SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
        [SuppressMessage("ReSharper", "AutoPropertyCanBeMadeGetOnly.Global")]
        private class UIComponent : DynamicGridGridUIComponent<JobMaterial>
        {
            /// <summary>
            /// Used only to match the job shortage column by name when choosing a cell background.
            /// </summary>
            private Column<JobMaterial> _jobshortage = new(x => x.JobShortage);
            private Column<JobMaterial> _stockshortage = new(x => x.FreeStockShortage);

            /// <summary>
            /// Paints a job shortage or stock shortage cell in half-opaque light salmon when its
            /// value is above zero. Every other case returns null, which leaves the cell on the
            /// normal background.
            /// </summary>
            protected override Brush GetCellBackground(CoreRow row, DynamicColumnBase column)
            {
                if (column is DynamicGridColumn col)
                {
                    if (_jobshortage.IsEqualTo(col.ColumnName))
                    {
                        if (row.Get<JobMaterial, double>(x => x.JobShortage) > 0)
                            return new SolidColorBrush(Colors.LightSalmon) { Opacity = 0.5 };
                        else
                            return null;
                    }
                    else if (_stockshortage.IsEqualTo(col.ColumnName))
                    {
                        if (row.Get<JobMaterial, double>(x => x.FreeStockShortage) > 0)
                            return new SolidColorBrush(Colors.LightSalmon) { Opacity = 0.5 };
                        else
                            return null;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Static column descriptors for the eight drill-down quantities; SetupDetailsColumns pairs
        /// each with its view method, and ShowDetailGrid calls get their Property as the popup's
        /// name.
        /// </summary>
        private static readonly Column<JobMaterial> BOMColumn = new Column<JobMaterial>(x => x.BillOfMaterials);
        private static readonly Column<JobMaterial> RequisitionsColumn = new Column<JobMaterial>(x => x.Requisitions);
        private static readonly Column<JobMaterial> PickingListsColumn = new Column<JobMaterial>(x => x.PickingLists);
        private static readonly Column<JobMaterial> IssuedColumn = new Column<JobMaterial>(x => x.Issued);
        private static readonly Column<JobMaterial> ReservedStockColumn = new Column<JobMaterial>(x => x.ReservedStock);
        private static readonly Column<JobMaterial> OnOrderColumn = new Column<JobMaterial>(x => x.OnOrder);
        private static readonly Column<JobMaterial> FreeOnHandColumn = new Column<JobMaterial>(x => x.FreeOnHand);
        private static readonly Column<JobMaterial> FreeOnOrderColumn = new Column<JobMaterial>(x => x.FreeOnOrder);

        /// <summary>
        /// Shared lookup used both by cell double-click and by the row menu, so a new drill-down
        /// only needs one entry here.
        /// </summary>
        private List<DetailsColumn> DetailsColumns;

        /// <summary>
        /// Kept so the Master setter can enable or disable it whenever the job changes.
        /// </summary>
        private Button _cancelRequisitions;
        private Button _releaseStock;

        /// <summary>
        /// Used as RaisedBy on new purchase orders from CreatePO; it starts as Guid.Empty.
        /// </summary>
        private Guid empID = Guid.Empty;
        private string empName = "";

        /// <summary>
        /// MemberNotNull lets the constructor call this and still meet the non-null rule for
        /// DetailsColumns.
        /// </summary>
        [MemberNotNull(nameof(DetailsColumns))]
        private void SetupDetailsColumns()
        {
            // Entry order is the order the items appear in the row menu after "View Stock
            // Movements".
            DetailsColumns = new List<DetailsColumn>
            {
                new DetailsColumn(BOMColumn, ViewBillOfMaterials, "View bill of materials"),
                new DetailsColumn(RequisitionsColumn, ViewRequisitions, "View requisitions"),
                new DetailsColumn(PickingListsColumn, ViewPickingLists, "View picking lists"),
                new DetailsColumn(IssuedColumn, ViewIssued, "View issued"),
                new DetailsColumn(ReservedStockColumn, ViewReservedStock, "View reserved stock"),
                new DetailsColumn(OnOrderColumn, ViewOnOrder, "View on order"),
                new DetailsColumn(FreeOnHandColumn, ViewFreeOnHand, "View free on hand"),
                new DetailsColumn(FreeOnOrderColumn, ViewFreeOnOrder, "View free on order"),
            };
        }

        /// <summary>
        /// Sets the layout tag, wires double-click, and creates the two edit buttons; the buttons
        /// must exist before Master is assigned, because its setter touches _cancelRequisitions.
        /// </summary>
        public JobSummaryGrid()
        {
            ColumnsTag = "JobSummaryGrid";
            OnCellDoubleClick += JobSummaryGrid_OnCellDoubleClick;
            SetupDetailsColumns();

            _cancelRequisitions = AddEditButton("Cancel Requisitions", Lucide.archive, CancelRequisitions);
            _releaseStock = AddEditButton("Release Stock", Lucide.archive, ReleaseStock);
        }

        /// <summary>
        /// Finds the DetailsColumn whose column name matches the clicked cell and runs its view for
        /// that row; clicks on other columns, or on action columns that are not DynamicGridColumn,
        /// do nothing.
        /// </summary>
        private void JobSummaryGrid_OnCellDoubleClick(object sender, DynamicGridCellClickEventArgs args)
        {
            if (args?.Column is DynamicGridColumn col)
                foreach (var detail in DetailsColumns)
                {
                    if (detail.Column.IsEqualTo(col.ColumnName))
                    {
                        // Stops at the first match, so at most one popup opens per double-click.
                        detail.Action(args.Row);
                        break;
                    }
                }
        }

        /// <summary>
        /// Ties a grid column to the popup that explains it and to the label used for it in the row
        /// menu.
        /// </summary>
        private class DetailsColumn
        {
            public Column<JobMaterial> Column { get; set; }
            public Action<CoreRow> Action { get; set; }
            public string MenuText { get; set; }

            public DetailsColumn(Column<JobMaterial> column, Action<CoreRow> action, string menuText)
            {
                Column = column;
                Action = action;
                MenuText = menuText;
            }
        }

        /// <summary>
        /// Grouping key for merging rows: job, product, optional style and optional dimensions. A
        /// null StyleID or Dimensions means that part is not used to tell groups apart.
        /// </summary>
        [SuppressMessage("ReSharper", "NotAccessedPositionalProperty.Local")]
        private class Key
        {
            public Key(Guid jobID, Guid productID, Guid? styleID, IDimensions dimensions)
            {
                JobID = jobID;
                ProductID = productID;
                StyleID = styleID;
                Dimensions = dimensions;
            }

            public Guid JobID { get; set; }
            public Guid ProductID { get; set; }
            public Guid? StyleID { get; set; }
            public IDimensions Dimensions { get; set; }

            /// <summary>
            /// Value equality over all four parts; Dimensions goes through object.Equals, so two
            /// null dimensions count as equal.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj is Key key)
                    return JobID == key.JobID && ProductID == key.ProductID && StyleID == key.StyleID &&
                           Equals(Dimensions, key.Dimensions);
                return false;
            }

            /// <summary>
            /// Combines the same four parts that Equals compares, so equal keys land in the same
            /// Dictionary or Distinct bucket.
            /// </summary>
            public override int GetHashCode()
            {
                return HashCode.Combine(JobID, ProductID, StyleID, Dimensions);
            }
        }

        /// <summary>
        /// Backing field for Master; set only through the property so the button state follows it.
        /// </summary>
        private Job _master;

        public Job Master
        {
            get => _master;
            // Enables Cancel Requisitions only when the job is known and its status is not active;
            // a null Master makes the comparison false, so the button is disabled.
            set
            {
                _master = value;
                _cancelRequisitions.IsEnabled = Master?.JobStatus.Active == false;
            }
        }

        /// <summary>
        /// Filter for the detail rows of the current Master.
        /// </summary>
        public Filter<JobMaterial> MasterDetailFilter
        {
            get
            {
                // With no Master or an empty ID nothing is returned; otherwise rows must belong to
                // the job and have a non-empty product.
                return (Master?.ID ?? Guid.Empty) == Guid.Empty
                    ? new Filter<JobMaterial>().None()
                    : new Filter<JobMaterial>(x => x.Job.ID).IsEqualTo(Master?.ID)
                        .And(x => x.Product.ID).IsNotEqualTo(Guid.Empty);
            }
        }


        /// <summary>
        /// When true, free stock counts anything held or ordered for other jobs; when false, only
        /// stock linked to jobs whose status is not active counts (see InactiveJobFilter and the
        /// free views).
        /// </summary>
        public bool IncludeReserves { get; set; }

        /// <summary>
        /// When true, FilterRecord keeps only rows that show a job shortage or a stock shortage.
        /// </summary>
        public bool ShowIssues { get; set; }

        /// <summary>
        /// For each selected row, queries the stock holdings of the Master job for that product and
        /// maps each holding to its requisition items.
        /// </summary>
        public Dictionary<StockHolding, IEnumerable<JobRequisitionItem>> GetHoldings(CoreRow[] rows,
            Columns<JobRequisitionItem> jriColumns)
        {
            Dictionary<StockHolding, IEnumerable<JobRequisitionItem>> holdings = new();

            foreach (var row in rows)
            {
                var jm = row.ToObject<JobMaterial>();
                var holdingFilter = new Filter<StockHolding>(x => x.Product.ID).IsEqualTo(jm.Product.ID)
                    .And(x => x.Job.ID).IsEqualTo(Master?.ID ?? Guid.Empty);
                // Style and dimensions only narrow the query when those columns are visible, so a
                // merged row covers the same holdings it was summed from.
                if (StyleColumnVisible())
                {
                    holdingFilter = holdingFilter.And(x => x.Style.ID).IsEqualTo(jm.Style.ID);
                }

                if (DimensionsColumnVisible())
                {
                    holdingFilter = holdingFilter.And(x => x.Dimensions)
                        .DimensionEquals(jm.Dimensions);
                }

                // Loads only the fields that identify a holding, which is what CreateMovement and
                // LoadRequisitionItems get to work with.
                Columns<StockHolding> columns = Columns.None<StockHolding>().Add(x => x.Location.ID).Add(x => x.Product.ID).Add(x => x.Style.ID).Add(x => x.Job.ID)
                    .AddDimensionsColumns(x => x.Dimensions);

                var results = new Client<StockHolding>().Query(holdingFilter, columns);
                foreach (var holding in results.ToObjects<StockHolding>())
                {
                    // Assigning by index means a holding returned for more than one row keeps the
                    // last requisition list loaded for it.
                    holdings[holding] = holding.LoadRequisitionItems(true, null);
                }
            }
            return holdings;
        }

        /// <summary>
        /// Releases the selected rows' job holdings to free stock by writing a transfer pair for
        /// each requisition item; returns false on empty input or when the user does not pick Yes.
        /// </summary>
        [SuppressMessage("ReSharper", "UselessBinaryOperation")]
        private bool ReleaseStock(Button btn, CoreRow[] rows)
        {
            if (rows == null || rows.Any() == false)
            {
                return false;
            }

            var result = MessageWindow.ShowYesNoCancel(
                "This will release any stock holdings for the selected items!\n\nAre you sure you wish to do this? ",
                "Confirm");

            if (result != MessageWindowResult.Yes)
            {
                return false;
            }

            List<StockMovement> updates = new();

            Progress.ShowModal("Loading Holdings",
                progress =>
                {
                    // Only the ID and Qty of each requisition item are needed to build the
                    // movements.
                    foreach (var (holding, requisitionItems) in GetHoldings(rows, Columns.None<JobRequisitionItem>().Add(x => x.ID).Add(x => x.Qty)))
                    {
                        foreach (var requisitionItem in requisitionItems)
                        {

                            // Out of the job holding: tagged with the requisition item and issued
                            // against the Master job for the item's quantity.
                            var movement1 = holding.CreateMovement();

                            movement1.JobRequisitionItem.ID = requisitionItem.ID;
                            // Cost is the holding's average value under the AverageCost write-down
                            // method and zero for any other method; the same rule is applied to
                            // both halves.
                            movement1.Cost = StockRelease == StockReleaseWriteDownMethod.AverageCost
                                ? holding.AverageValue
                                : 0;
                            movement1.Job.ID = Master.ID;
                            movement1.Issued = requisitionItem.Qty;

                            // Into free stock: same holding details but an empty job, receiving
                            // the same quantity. For a quantity of 5 the job side issues 5 and the
                            // free side receives 5.
                            var movement2 = holding.CreateMovement();
                            movement2.Cost = StockRelease == StockReleaseWriteDownMethod.AverageCost ? holding.AverageValue : 0;
                            movement2.Job.ID = Guid.Empty;
                            movement2.Received = requisitionItem.Qty;
                            movement2.Notes = "Released from job " + Master.JobNumber;

                            // Links the two movements as one transfer, which is what lets the
                            // stock movements view show both halves together.
                            StockMovement.LinkTransfers(movement1, movement2);

                            updates.Add(movement1);
                            updates.Add(movement2);

                        }
                    }

                    progress.Report("Saving Movements");
                    // All movements are saved in a single call with an audit note naming the job;
                    // nothing is saved if no requisition items were found.
                    if (updates.Any())
                        Client.Save(updates, "Stock Released from " + Master.JobNumber +
                                             " on Job Summary Screen");
                });

            MessageWindow.ShowMessage("The selected stock holdings have been cancelled.", "Done");

            // True only when at least one movement was written.
            return updates.Any();
        }

        /// <summary>
        /// Stamps the Cancelled date on each still-open requisition item behind the selected rows'
        /// holdings.
        /// </summary>
        private bool CancelRequisitions(Button btn, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                return false;
            }

            var result =
                MessageWindow.ShowYesNoCancel(
                    "This will cancel all outstanding requisitions for the selected items!\n\nAre you sure you wish to do this? ",
                    "Confirm");

            if (result != MessageWindowResult.Yes)
            {
                return false;
            }

            List<JobRequisitionItem> updates = new();
            Progress.ShowModal("Loading Holdings",
                progress =>
                {
                    // Loads the fields the open-item test below reads, so the loaded items can be
                    // edited and saved directly.
                    foreach (var (holding, requisitions) in GetHoldings(rows,
                                 Columns.None<JobRequisitionItem>().Add(x => x.ID)
                                     .Add(x => x.Cancelled)
                                     .Add(x => x.Archived)
                                     .Add(x => x.Qty)
                                     .Add(x => x.Issued)))
                    {
                        // An item is open when it has an ID, is neither cancelled nor archived,
                        // and still has quantity to issue; Qty 10 with Issued 10 is skipped, Qty
                        // 10 with Issued 7 is cancelled.
                        foreach (var jriToCancel in requisitions.Where(x =>
                                     x.ID != Guid.Empty && x.Cancelled.IsEmpty() && x.Archived.IsEmpty() &&
                                     (x.Qty - x.Issued).IsEffectivelyGreaterThan(0)))
                        {
                            jriToCancel.Cancelled = DateTime.Now;
                            updates.Add(jriToCancel);
                        }

                        progress.Report("Cancelling Requisitions");
                        Client.Save(updates,
                            "Requsition cancelled for " + Master.JobNumber + " from Job Summary Screen");
                    }
                });
            MessageWindow.ShowMessage("The selected requisitions have been cancelled.", "Done");

            // True only when at least one requisition item was marked cancelled.
            return updates.Any();
        }

        /// <summary>
        /// Decides whether released stock is costed at the holding's average value or at zero in
        /// ReleaseStock.
        /// </summary>
        public StockReleaseWriteDownMethod StockRelease
        {
            get;
            set;
        }

        /// <summary>
        /// Plugs in the component that colours the shortage cells.
        /// </summary>
        protected override IDynamicGridUIComponent<JobMaterial> CreateUIComponent()
        {
            return new UIComponent { Parent = this };
        }

        /// <summary>
        /// Sets up hidden fields and action columns.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            // Registered as hidden columns because Reload, GetKeys, the cell colouring and the
            // drill-down views read these fields from each row even when the user has not picked
            // them.
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Dimensions.UnitSize);
            HiddenColumns.Add(x => x.Dimensions.Value);
            HiddenColumns.Add(x => x.BillOfMaterials);
            HiddenColumns.Add(x => x.Requisitions);
            HiddenColumns.Add(x => x.PickingLists);
            HiddenColumns.Add(x => x.Issued);
            HiddenColumns.Add(x => x.ReservedStock);
            HiddenColumns.Add(x => x.OnOrder);
            HiddenColumns.Add(x => x.JobShortage);
            HiddenColumns.Add(x => x.FreeOnHand);
            HiddenColumns.Add(x => x.FreeOnOrder);
            HiddenColumns.Add(x => x.FreeStockTotal);
            HiddenColumns.Add(x => x.FreeStockShortage);
            HiddenColumns.Add(x => x.Product.Image.ID);
            HiddenColumns.Add(x => x.Product.Image.FileName);

            // Product image column, placed at the far left.
            ActionColumns.Add(new DynamicImageManagerColumn<JobMaterial>(this, x => x.Product.Image, false)
            {
                Position = DynamicActionColumnPosition.Left
            });

            // Row menu that offers the same drill-downs as double-clicking.
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu));

            // Added here rather than in the constructor, so it sits after the two buttons created
            // there.
            AddEditButton("Create PO", null, CreatePO);

        }

        /// <summary>
        /// Turns on record count, column choice, row filtering, export and multi-select, which the
        /// edit buttons rely on to act on several rows.
        /// </summary>
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
            options.ExportData = true;
            options.MultiSelect = true;
        }

        /// <summary>
        /// True when any visible column path starts with the Style link name, for example
        /// Style.Code. It is worked out again on each call, so it follows the current column
        /// choice.
        /// </summary>
        private bool StyleColumnVisible()
        {
            var styleColumn =
                CoreUtils.GetFullPropertyName<JobMaterial, ProductStyleLink>(x => x.Style, ".");
            return VisibleColumns.Any(x => x.ColumnName.StartsWith(styleColumn));
        }

        /// <summary>
        /// Same prefix test for the Dimensions link, for example Dimensions.Length.
        /// </summary>
        private bool DimensionsColumnVisible()
        {
            var dimColumn =
                CoreUtils.GetFullPropertyName<JobMaterial, StockDimensions>(x => x.Dimensions, ".");
            return VisibleColumns.Any(x => x.ColumnName.StartsWith(dimColumn));
        }

        /// <summary>
        /// Cached result of UnitSizeColumnVisible; null means it still has to be worked out.
        /// </summary>
        private bool? _hasUnitSize;

        /// <summary>
        /// Exact match on the Dimensions.UnitSize path. The result is cached until LoadColumns
        /// clears it, so Reload reads it cheaply.
        /// </summary>
        private bool UnitSizeColumnVisible()
        {
            if (_hasUnitSize.HasValue)
            {
                return _hasUnitSize.Value;
            }

            var dimColumn =
                CoreUtils.GetFullPropertyName<JobMaterial, string>(x => x.Dimensions.UnitSize, ".");
            _hasUnitSize = VisibleColumns.Any(x => x.ColumnName.Equals(dimColumn));

            return _hasUnitSize.Value;
        }

        /// <summary>
        /// Clears the unit-size cache before the columns are reloaded, so a change in the column
        /// selection is picked up.
        /// </summary>
        protected override DynamicGridColumns LoadColumns()
        {
            _hasUnitSize = null;
            return base.LoadColumns();
        }

        /// <summary>
        /// Default layout; the hidden columns registered in Init are not part of it.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns retVal = new DynamicGridColumns();
            retVal.Add<JobMaterial>(x => x.Product.Group.Code, 120, "Group Code", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.Product.Code, 200, "Product Code", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.Product.Name, 0, "Product Name", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.Dimensions.UnitSize, 120, "UOM", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.BillOfMaterials, 80, "BOM", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.Requisitions, 80, "Req.", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.PickingLists, 80, "P/L", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.Issued, 80, "Issued", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.ReservedStock, 80, "Reserved", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.OnOrder, 80, "Ordered", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.JobShortage, 80, "Job Short", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.FreeStockTotal, 80, "Free Stock", "", Alignment.MiddleCenter);
            retVal.Add<JobMaterial>(x => x.FreeStockShortage, 80, "Stk Short", "", Alignment.MiddleCenter);
            return retVal;
        }

        /// <summary>
        /// Builds the context menu for one row: a stock movements view followed by one item per
        /// DetailsColumn; a null row gets no menu.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row is null)
                return;
            ContextMenu menu = column.GetMenu();
            menu.AddItem("View Stock Movements", Lucide.forklift, row, ViewStockMovements_Click);
            foreach (var details in DetailsColumns)
            {
                menu.AddItem(details.MenuText, null, row, details.Action);
            }
        }

        /// <summary>
        /// Shows every stock movement that shares a transaction with a movement of this product for
        /// the Master job.
        /// </summary>
        private void ViewStockMovements_Click(CoreRow row)
        {
            var jobMaterial = row.ToObject<JobMaterial>();
            var productID = jobMaterial.Product.ID;
            // Style and dimensions narrow the search only when visible, matching how the summary
            // row was merged.
            Guid? styleID = StyleColumnVisible() ? jobMaterial.Style.ID : null;
            var dimensions = DimensionsColumnVisible() ? jobMaterial.Dimensions : null;

            // Built through reflection as a plain DynamicDataGrid of StockMovement.
            var grid = (Activator.CreateInstance(typeof(DynamicDataGrid<>).MakeGenericType(typeof(StockMovement))) as
                    DynamicDataGrid<StockMovement>
                   );

            if (grid == null)
            {
                MessageBox.Show("Cannot create Grid for [" + typeof(StockMovement).Name + "]");
                return;
            }

            // Its own layout tag under this grid's tag, so its saved columns stay separate from
            // other grids.
            grid.ColumnsTag = base.ColumnsTag + ".Transactions";
            grid.Reconfigure(options =>
            {
                options.Clear();
                options.FilterRows = true;
                options.SelectColumns = true;
            });

            // Replaces the grid's filters with "Transaction in (transactions of movements matching
            // those filters)". This way the other half of a transfer, such as the free-stock
            // receipt, also appears even though it has a different job.
            grid.OnReload += (object sender, Filters<StockMovement> criteria, Columns<StockMovement> columns, ref SortOrder<StockMovement> sortby) =>
            {
                var transactionsFilter = criteria.Combine();
                criteria.Clear();
                criteria.Add(new Filter<StockMovement>(x => x.Transaction).InQuery(transactionsFilter, x => x.Transaction));
            };

            // Product, style and dimensions are captured at click time, while Master is read each
            // time the filter is built.
            var filter = new Func<IFilter>(() =>
                    {
                        var retVal = new Filter<StockMovement>(x => x.Product.ID)
                            .IsEqualTo(productID);

                        if (dimensions != null)
                            retVal = retVal.And(x => x.Dimensions)
                                .DimensionEquals(dimensions);

                        if (styleID.HasValue)
                            retVal = retVal.And(x => x.Style.ID)
                                .IsEqualTo(styleID);

                        retVal = retVal.And(x => x.Job.ID)
                            .IsEqualTo(Master?.ID ?? Guid.Empty);

                        return retVal;
                    }
                );

            grid.OnDefineFilter += t => filter();

            var window = DynamicGridUtils.CreateGridWindow("Stock Movements", grid, false);
            window.ShowDialog();
        }

        /// <summary>
        /// Opens a popup grid of TEntity records filtered to the row's product, optionally to its
        /// style and dimensions, to the Master job when jobcol is given, and to any extra filter.
        /// </summary>
        private void ShowDetailGrid<TEntity>(string columnname, Expression<Func<TEntity, Guid>> productcol,
            Guid productid, Expression<Func<TEntity, Guid>> stylecol, Guid? styleid, Expression<Func<TEntity, IDimensions>> dimcol,
            IDimensions dimensions, Expression<Func<TEntity, Guid>> jobcol, Filter<TEntity>? extrafilter, Func<CoreRow, bool>? rowfilter)
        {
            var grid = (Activator.CreateInstance(typeof(DynamicDataGrid<>).MakeGenericType(typeof(TEntity))) as
                IDynamicDataGrid);

            if (grid == null)
            {
                MessageBox.Show("Cannot create Grid for [" + typeof(TEntity).Name + "]");
                return;
            }

            // The column name gives the layout tag suffix and, through Neatify, the window title.
            grid.ColumnsTag = base.ColumnsTag + "." + columnname;
            grid.Reconfigure(options =>
            {
                options.Clear();
                options.FilterRows = true;
                options.SelectColumns = true;
            });

            var filter = new Func<IFilter>(() =>
                    {
                        var retVal = Filter<TEntity>.Where(productcol)
                            .IsEqualTo(productid);

                        // A null dimensions or styleid means the column was hidden in the summary,
                        // so the popup does not narrow on it either.
                        if (dimensions != null)
                            retVal = retVal.And(dimcol)
                                .DimensionEquals(dimensions);

                        if ( styleid != null )
                            retVal = retVal.And(stylecol)
                                .IsEqualTo(styleid);

                        // Passing a null jobcol drops the job condition, which the free stock
                        // views use to look across all jobs.
                        if (jobcol != null)
                            retVal = retVal.And(jobcol)
                                .IsEqualTo(Master?.ID ?? Guid.Empty);



                        if (extrafilter != null)
                            retVal = retVal.And(extrafilter);

                        return retVal;
                    }
                );

            grid.OnDefineFilter += t => filter();
            // With no row filter every loaded record is kept.
            grid.OnFilterRecord += row => rowfilter?.Invoke(row) ?? true;
            var window = DynamicGridUtils.CreateGridWindow("Viewing " + CoreUtils.Neatify(columnname) + " Calculation", grid, false);
            window.ShowDialog();
        }

        /// <summary>
        /// Bill of materials lines for this job and product, limited to bills that have an approved
        /// date.
        /// </summary>
        private void ViewBillOfMaterials(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<JobBillOfMaterialsItem>(BOMColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, x => x.Job.ID,
                new Filter<JobBillOfMaterialsItem>(o => o.BillOfMaterials.Approved).IsNotEqualTo(DateTime.MinValue), null);

        }

        /// <summary>
        /// Requisition items for this product on the Master job, using the requisition summary grid
        /// instead of ShowDetailGrid. The job is reached through the requisition link.
        /// </summary>
        private void ViewRequisitions(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            Guid? styleID = StyleColumnVisible() ? mat.Style.ID : null;
            var dimensions = DimensionsColumnVisible() ? mat.Dimensions : null;

            var grid = new JobRequisitionItemSummaryGrid();

            // Only items on approved requisitions that have not been cancelled are listed.
            var filter = new Func<IFilter>(() =>
                    {
                        var retVal = new Filter<JobRequisitionItem>(x => x.Product.ID)
                            .IsEqualTo(mat.Product.ID)
                            .And(x => x.Requisition.Approved)
                            .IsNotEqualTo(DateTime.MinValue)
                            .And(x => x.Cancelled)
                            .IsEqualTo(DateTime.MinValue);

                        if (dimensions != null)
                            retVal = retVal.And(x => x.Dimensions)
                                .DimensionEquals(mat.Dimensions);

                        if (styleID != null)
                            retVal = retVal.And(x => x.Style.ID)
                                .IsEqualTo(styleID.Value);

                        retVal = retVal.And(x => x.Requisition.Job.ID)
                            .IsEqualTo(Master?.ID ?? Guid.Empty);

                        return retVal;
                    }
                );

            grid.OnDefineFilter += t => filter();
            var window = DynamicGridUtils.CreateGridWindow("Viewing Requisition Calculation", grid, false);
            window.ShowDialog();
        }

        /// <summary>
        /// Picking list lines for the job whose picking list has not been filled yet.
        /// </summary>
        private void ViewPickingLists(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<PickingListItem>(PickingListsColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, x => x.Job.ID, new Filter<PickingListItem>(o => o.PickingList.Filled).IsEqualTo(DateTime.MinValue), null);
        }

        /// <summary>
        /// Stock movements of type Issue for the job.
        /// </summary>
        private void ViewIssued(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<StockMovement>(IssuedColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, x => x.Job.ID,
                new Filter<StockMovement>(o => o.Type).IsEqualTo(StockMovementType.Issue), null);
        }

        /// <summary>
        /// Stock holdings of the job with more than 0.1 units, which drops near-zero remainders.
        /// </summary>
        private void ViewReservedStock(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<StockHolding>(ReservedStockColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, x => x.Job.ID,
                new Filter<StockHolding>(x => x.Units).IsGreaterThan(0.1), null);
        }

        /// <summary>
        /// Purchase order items linked to the job, with no further condition.
        /// </summary>
        private void ViewOnOrder(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<PurchaseOrderItem>(OnOrderColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, x => x.Job.ID, null, null);
        }

        /// <summary>
        /// Non-zero stock holdings of any job: those of other jobs when IncludeReserves is set,
        /// otherwise those whose job status is not active.
        /// </summary>
        private void ViewFreeOnHand(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();
            ShowDetailGrid<StockHolding>(FreeOnHandColumn.Property, x => x.Product.ID, mat.Product.ID,
                x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, null,
                new Filter<StockHolding>(x => x.Units).IsNotEqualTo(0.0)
                    .And(IncludeReserves
                        ? new Filter<StockHolding>(x => x.Job.ID).IsNotEqualTo(Master?.ID ?? Guid.Empty)
                        : new Filter<StockHolding>(x => x.Job.JobStatus.Active).IsEqualTo(false)), null);
        }

        /// <summary>
        /// Purchase order items not tied to this job by the same IncludeReserves rule; unlike
        /// Reload, received lines are not filtered out here.
        /// </summary>
        private void ViewFreeOnOrder(CoreRow row)
        {
            var mat = row.ToObject<JobMaterial>();


            ShowDetailGrid<PurchaseOrderItem>(FreeOnOrderColumn.Property, x => x.Product.ID, mat.Product.ID, x => x.Style.ID, StyleColumnVisible() ? mat.Style.ID : null, x => x.Dimensions, DimensionsColumnVisible() ? mat.Dimensions : null, null, IncludeReserves
                ? new Filter<PurchaseOrderItem>(x => x.Job.ID).IsNotEqualTo(Master?.ID ?? Guid.Empty)
                : new Filter<PurchaseOrderItem>(x => x.Job.JobStatus.Active).IsEqualTo(false), null);

        }

        /// <summary>
        /// Declared for IDataModelSource.
        /// </summary>
        public event DataModelUpdateEvent OnUpdateDataModel;

        public string SectionName
        {
            get { return "Job Summary"; }
        }

        /// <summary>
        /// Data model over the same rows the grid shows for the Master; the selection argument is
        /// not read.
        /// </summary>
        public DataModel DataModel(ObmeLor.Core.Selection selection)
        {
            return new AutoDataModel<JobMaterial>(MasterDetailFilter);
        }

        /// <summary>
        /// New rows get the Master's job ID and copied job details, or a blank job when there is no
        /// Master.
        /// </summary>
        public override JobMaterial CreateItem()
        {
            var retVal = base.CreateItem();
            retVal.Job.ID = Master?.ID ?? Guid.Empty;
            retVal.Job.Synchronise(Master ?? new Job());
            return retVal;
        }

        /// <summary>
        /// Builds the distinct grouping keys for the loaded rows: one per job, product, style and
        /// dimensions combination.
        /// </summary>
        private Key[] GetKeys(IEnumerable<CoreRow> rows, Columns<JobMaterial> columns, bool hasstyle,
            bool hasDimensions)
        {
            var jobcol = columns.IndexOf(x => x.Job.ID);
            var productcol = columns.IndexOf(x => x.Product.ID);
            // When style is hidden the index is -1 and the key's StyleID stays null. When it is
            // visible, a null value becomes Guid.Empty, so rows with no style still group
            // together.
            var stylecol = hasstyle ? columns.IndexOf(x => x.Style.ID) : -1;
            var dimCols = hasDimensions ? Selnoto.Classes.Dimensions.GetFilterColumnIndices(columns, x => x.Dimensions) : null;
            // Distinct relies on Key's value equality: two rows for product P with the same job
            // and dimensions give a single key.
            return
                rows.Select(r => new Key((Guid?)r.Values[jobcol] ?? Guid.Empty, (Guid?)r.Values[productcol] ?? Guid.Empty,
                        stylecol == -1 ? null : (Guid?)r.Values[stylecol] ?? Guid.Empty,
                        dimCols != null ? r.ToDimensions<StockDimensions>(dimCols) : null))
                    .Distinct()
                    .ToArray();
        }

        /// <summary>
        /// Groups sources by key. With hasJob false every key gets an empty job, which is how
        /// Reload builds free stock lookups that ignore the owning job.
        /// </summary>
        private static Dictionary<Key, List<TSource>> GetDictionary<TSource>(IEnumerable<TSource> objs, bool hasJob, bool hasStyle,
            bool hasDimensions) where TSource : IJobMaterial
        {
            var retVal = new Dictionary<Key, List<TSource>>();
            foreach (var obj in objs)
            {
                var key = new Key(hasJob ? obj.Job.ID : Guid.Empty, obj.Product.ID, hasStyle ? obj.Style.ID : null,
                    hasDimensions ? obj.Dimensions : null);
                // GetValueOrAdd creates the list the first time a key is seen.
                retVal.GetValueOrAdd(key).Add(obj);
            }

            return retVal;
        }

        /// <summary>
        /// Returns the rows that match a key. A null jobID, key StyleID or key Dimensions turns
        /// that condition off, and extrafilter is applied last.
        /// </summary>
        private CoreRow[] GetRows<TSource>(IEnumerable<CoreRow> rows, Columns<TSource> columns, Guid? jobID, Key key,
            Func<CoreRow, bool>? extrafilter = null) where TSource : IJobMaterial
        {
            var jobcol = columns.IndexOf(x => x.Job.ID);
            var productcol = columns.IndexOf(x => x.Product.ID);
            // The style index is only looked up when the key uses style, so -1 is never used to
            // read a value.
            var stylecol = key.StyleID == null ? -1 : columns.IndexOf(x => x.Style.ID);
            var dimCols = Selnoto.Classes.Dimensions.GetFilterColumnIndices(columns, x => x.Dimensions);

            return rows.Where(r =>
                {
                    // Nested checks: every condition must pass to reach the extra filter, and any
                    // failure falls through to false.
                    if (jobID == null || Equals(jobID, r.Values[jobcol]))
                        if (Equals(key.ProductID, r.Values[productcol]))
                            if (key.StyleID == null || Equals(key.StyleID, r.Values[stylecol]))
                                if (key.Dimensions == null || key.Dimensions.Equals(r.ToDimensions<StockDimensions>(dimCols)))
                                    return extrafilter == null || extrafilter(r);
                    return false;
                })
                .ToArray();
        }

        /// <summary>
        /// Sums one numeric column over the given rows, writes the total into the target row and
        /// returns it.
        /// </summary>
        double Aggregate<TSource>(IEnumerable<CoreRow> rows, Columns<TSource> columns, bool hasstyle,
            bool hasjob, Expression<Func<TSource, object>> source, CoreRow target,
            Expression<Func<JobMaterial, object>> aggregate)
        {
            var srcol = columns.IndexOf(source);
            // When the source column is not loaded, the result is 0 and the target is left
            // unchanged.
            if (srcol == -1) return 0;
            // Null cells count as 0, so values 2, null and 3 give 5.
            var value = rows.Aggregate(new double(), (value, row) => value + ((double?)row.Values[srcol] ?? 0));
            target.Set(aggregate, value);
            return value;
        }

        /// <summary>
        /// Returns an All filter when reserves are included. Callers AND it in, so it is expected
        /// to act as no restriction there.
        /// </summary>
        private Filter<T> InactiveJobFilter<T>(Expression<Func<T, JobLink>> job)
        {
            // The job status path is built from the given link, for example Job plus
            // JobStatus.Active, so the same filter works for any entity with a job link.
            if (!IncludeReserves)
                return new Filter<T>(CoreUtils.GetFullPropertyName(job, ".") + "." +
                                     CoreUtils.GetFullPropertyName<JobLink, bool>(x => x.JobStatus.Active, "."))
                    .IsEqualTo(false);
            return new Filter<T>().All();
        }

        /// <summary>
        /// Loads the job's material rows, merges them by key, and fills the summed and derived
        /// quantity columns before handing the table to the grid.
        /// </summary>
        protected override void Reload(Filters<JobMaterial> criteria, Columns<JobMaterial> columns,
            ref SortOrder<JobMaterial> sort, CancellationToken token,
            Action<CoreTable, Exception> action)
        {
            // The Master filter and the on-screen filter component are added to whatever criteria
            // the grid passes in.
            criteria.Add(MasterDetailFilter);
            criteria.Add(FilterComponent.GetFilter());
            var orderby = sort;

            Progress.ShowModal("Loading Data", progress =>
            {
                CoreTable result = new CoreTable();
                // The output table has the same columns as the query, so merged rows can copy
                // values straight from source rows.
                result.LoadColumns(columns);

                var table = Client.Query(criteria.Combine(), columns, orderby);

                // Product IDs of the loaded rows limit the three supply queries; with none, the
                // empty result table is passed back.
                Guid[] productIDs = table.ExtractValues<JobMaterial, Guid>(x => x.Product.ID, true).ToArray();
                Guid emptyJobID = Master?.ID ?? Guid.Empty;
                if (productIDs.Length > 0)
                {

                    // One round trip for three sources of free stock: non-zero holdings,
                    // unreceived purchase order lines, and their job allocations. Each one has no
                    // job or a job other than the Master, and is restricted by the reserves rule.
                    var results =
                        Client.QueryMultiple(
                            new KeyedQueryDef<StockHolding>(
                                new Filter<StockHolding>(x => x.Product.ID).InList(productIDs)
                                    .And(x => x.Units).IsNotEqualTo(0)
                                    .And(new Filter<StockHolding>(x => x.Job.ID).IsEqualTo(Guid.Empty).Or(x => x.Job.ID)
                                        .IsNotEqualTo(emptyJobID))
                                    .And(InactiveJobFilter<StockHolding>(x => x.Job)),

                                Columns.None<StockHolding>().Add(x => x.Product.ID)
                                    .Add(x => x.Style.ID)
                                    .AddDimensionsColumns(x => x.Dimensions)
                                    .Add(x => x.Units)
                                    .Add(x => x.Job.ID)
                                    .Add(x => x.Job.JobStatus.Active)

                            ),

                            new KeyedQueryDef<PurchaseOrderItem>(
                                new Filter<PurchaseOrderItem>(x => x.Product.ID).InList(productIDs)
                                    .And(x => x.ReceivedDate).IsEqualTo(DateTime.MinValue)
                                    .And(new Filter<PurchaseOrderItem>(x => x.Job.ID).IsEqualTo(Guid.Empty).Or(x => x.Job.ID)
                                        .IsNotEqualTo(emptyJobID))
                                    .And(InactiveJobFilter<PurchaseOrderItem>(x => x.Job)),

                                Columns.None<PurchaseOrderItem>().Add(x => x.Product.ID)
                                    .Add(x => x.Style.ID)
                                    .AddDimensionsColumns(x => x.Dimensions)
                                    .Add(x => x.Unallocated)
                                    .Add(x => x.Job.ID)
                                    .Add(x => x.Job.JobStatus.Active)
                            ),
                            new KeyedQueryDef<PurchaseOrderItemAllocation>(
                                new Filter<PurchaseOrderItemAllocation>(x => x.Item.Product.ID).InList(productIDs)
                                    .And(x => x.Item.ReceivedDate).IsEqualTo(DateTime.MinValue)
                                    .And(new Filter<PurchaseOrderItemAllocation>(x => x.Job.ID).IsEqualTo(Guid.Empty).Or(x => x.Job.ID)
                                        .IsNotEqualTo(emptyJobID))
                                    .And(InactiveJobFilter<PurchaseOrderItemAllocation>(x => x.Job)),

                                Columns.None<PurchaseOrderItemAllocation>().Add(x => x.Item.Product.ID)
                                    .Add(x => x.Item.Style.ID)
                                    .AddDimensionsColumns(x => x.Item.Dimensions)
                                    .Add(x => x.Job.ID)
                                    .Add(x => x.Job.JobStatus.Active)
                                    .Add(x => x.Quantity)

                            ));

                    // Read once before the loop, so key building, lookups and unit conversion all
                    // use the same column state.
                    var hasStyle = StyleColumnVisible();
                    var hasDimensions = DimensionsColumnVisible();

                    var hasUnitSize = UnitSizeColumnVisible();

                    var keys = GetKeys(table.Rows, columns, hasStyle, hasDimensions);
                    // Keys for holdings and purchases ignore the owning job (hasJob false), so all
                    // free supply for a product, style and dimensions falls in one bucket.
                    var holdings = GetDictionary(
                        results.GetObjects<StockHolding>(), false, hasStyle, hasDimensions);
                    var purchases =
                        GetDictionary(results.GetObjects<PurchaseOrderItem>(), false, hasStyle, hasDimensions);
                    // Allocations are keyed through their purchase item's product, style and
                    // dimensions, also with an empty job, to line up with the other two lookups.
                    var purchasesallocations =
                        results.GetObjects<PurchaseOrderItemAllocation>().GroupBy(x =>
                        {
                            var jobid = Guid.Empty;
                            var productid = x.Item.Product.ID;
                            Guid? styleid = hasStyle ? x.Item.Style.ID : null;
                            return new Key(jobid, productid, styleid, hasDimensions ? x.Item.Dimensions : null);
                        }).ToDictionary(x => x.Key, x => x.ToList());

                    foreach (var key in keys)
                    {
                        // Rows of this key, passing the key's own job ID, so every source row of
                        // the group is collected.
                        var items = GetRows(table.Rows, columns, key.JobID, key);

                        if (items.Length == 0) continue;

                        if (!hasUnitSize)
                        {
                            // Override quantities depending on unit size
                            // These calculations are all on the SQL database, but we want to override them so we 
                            // can make sure everything is showing in Kilograms, to be able to match the REQ and PL quantities
                            foreach (var itemRow in items)
                            {
                                // Scales every quantity of each source row by its Dimensions.Value
                                // before summing. For example, 4 requisitioned at a value of 2.5
                                // becomes 10, so the merged totals share one unit.
                                var multFactor = itemRow.Get<JobMaterial, double>(x => x.Dimensions.Value);

                                itemRow.Update<JobMaterial, double>(x => x.BillOfMaterials, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.Requisitions, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.PickingLists, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.Issued, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.ReservedStock, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.OnOrder, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.JobShortage, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.FreeOnHand, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.FreeOnOrder, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.FreeStockTotal, x => x * multFactor);
                                itemRow.Update<JobMaterial, double>(x => x.FreeStockShortage, x => x * multFactor);
                            }
                        }

                        // The merged row starts as a copy of the first source row, so descriptive
                        // fields such as codes and names come from it.
                        var row = result.NewRow(false);
                        row.LoadValues(items.First().Values);
                        var bom = Aggregate(items, columns, hasStyle, true, x => x.BillOfMaterials, row,
                            x => x.BillOfMaterials);
                        var reqs = Aggregate(items, columns, hasStyle, true, x => x.Requisitions, row,
                            x => x.Requisitions);
                        var pls = Aggregate(items, columns, hasStyle, true, x => x.PickingLists, row,
                            x => x.PickingLists);
                        var issue = Aggregate(items, columns, hasStyle, true, x => x.Issued, row, x => x.Issued);
                        var resvd = Aggregate(items, columns, hasStyle, true, x => x.ReservedStock, row,
                            x => x.ReservedStock);
                        var ordrd = Aggregate(items, columns, hasStyle, true, x => x.OnOrder, row, x => x.OnOrder);

                        // Shortage is what is still to issue minus what is reserved or on order,
                        // clamped at zero. For example, reqs 10, issued 3, reserved 2 and ordered
                        // 1 give max(0, 7 - 3) = 4; if issued exceeds reqs the inner Max makes it
                        // 0.
                        var jobshortage = Math.Max(0, Math.Max(0, reqs - issue) - (resvd + ordrd));
                        row.Set<JobMaterial, double>(x => x.JobShortage, jobshortage);

                        // Same product, style and dimensions but an empty job, which is how the
                        // free stock lookups were keyed.
                        var freeKey = new Key(Guid.Empty, key.ProductID, key.StyleID, key.Dimensions);

                        // A key with no free supply gets empty sequences, so the sums below are 0.
                        IEnumerable<StockHolding> freeholdings =
                            holdings.GetValueOrDefault(freeKey) ?? Enumerable.Empty<StockHolding>();

                        IEnumerable<PurchaseOrderItem> onorder =
                            purchases.GetValueOrDefault(freeKey) ?? Enumerable.Empty<PurchaseOrderItem>();

                        IEnumerable<PurchaseOrderItemAllocation> onorderallocations =
                            purchasesallocations.GetValueOrDefault(freeKey) ?? Enumerable.Empty<PurchaseOrderItemAllocation>();

                        double freehand, freeord;
                        // In the scaled case free quantities are multiplied by each record's
                        // Dimensions.Value to match the scaled job columns; otherwise raw units
                        // are summed.
                        if (!hasUnitSize)
                        {
                            freehand = freeholdings.Sum(x => x.Units * x.Dimensions.Value);
                            freeord = onorder.Sum(x => x.Unallocated * x.Dimensions.Value) + onorderallocations.Sum(x => x.Quantity * x.Item.Dimensions.Value);
                        }
                        else
                        {
                            freehand = freeholdings.Sum(x => x.Units);
                            freeord = onorder.Sum(x => x.Unallocated) + onorderallocations.Sum(x => x.Quantity);
                        }
                        row.Set<JobMaterial, double>(x => x.FreeOnHand, freehand);
                        row.Set<JobMaterial, double>(x => x.FreeOnOrder, freeord);
                        row.Set<JobMaterial, double>(x => x.FreeStockTotal, freehand + freeord);

                        // Stock shortage is the job shortage not covered by free stock. For
                        // example, a job shortage of 4 with 1 free on hand and 2 free on order
                        // gives 1; covering 4 or more gives 0.
                        row.Set<JobMaterial, double>(x => x.FreeStockShortage, Math.Max(0, jobshortage - (freehand + freeord)));

                        result.Rows.Add(row);
                    }
                }

                // Hands over the merged table with no error.
                action?.Invoke(result, null);
            });
        }

        /// <summary>
        /// Hides rows whose six demand and supply columns are all zero; with ShowIssues set, also
        /// hides rows that have no shortage.
        /// </summary>
        protected override bool FilterRecord(CoreRow row)
        {
            var result = base.FilterRecord(row) &&
                         !((row.Get<JobMaterial, double>(x => x.BillOfMaterials, true) == 0) &&
                           (row.Get<JobMaterial, double>(x => x.Requisitions, true) == 0) &&
                           (row.Get<JobMaterial, double>(x => x.PickingLists, true) == 0) &&
                           (row.Get<JobMaterial, double>(x => x.Issued, true) == 0) &&
                           (row.Get<JobMaterial, double>(x => x.ReservedStock, true) == 0) &&
                           (row.Get<JobMaterial, double>(x => x.OnOrder, true) == 0));

            if (ShowIssues)
            {
                result = result && (row.Get<JobMaterial, double>(x => x.JobShortage, true) > 0 ||
                                    row.Get<JobMaterial, double>(x => x.FreeStockShortage, true) > 0);
            }

            return result;

        }


        /// <summary>
        /// Opens a new purchase order in the supplier order editor, with one line per selected
        /// summary row; an empty selection gets a prompt and returns false.
        /// </summary>
        private bool CreatePO(Button btn, CoreRow[] rows)
        {
            if (rows.Any() == false)
            {
                MessageBox.Show("Please select at least one row to add to PO");
                return false;
            }

            var purchaseOrder = new PurchaseOrder();
            purchaseOrder.Description = "Created from Job Summary Screen" + Environment.NewLine;
            purchaseOrder.RaisedBy.ID = empID;

            var grid = new SupplierPurchaseOrders();

            // After a save, reports the PO number held by the order object that was being edited.
            grid.OnAfterSave += (form, items) =>
            {
                MessageBox.Show("Success - New Purchase Order Created (" + purchaseOrder.PONumber + ")");
            };
            // The editor loads its lines through LoadPurchaseOrderItems, and its result is
            // returned as this button's result.
            return grid.EditItems(new[] { purchaseOrder }, LoadPurchaseOrderItems);
        }

        /// <summary>
        /// Builds the purchase order lines from the grid's current selection; the type argument is
        /// not read.
        /// </summary>
        private CoreTable LoadPurchaseOrderItems(Type arg)
        {
            Progress.Show("Working");
            var table = new CoreTable();
            table.LoadColumns(typeof(PurchaseOrderItem));

            List<PurchaseOrderItem> items = new List<PurchaseOrderItem> { };
            // Reads SelectedRows, not the rows passed to CreatePO, so the lines follow whatever is
            // selected when the editor asks for them.
            foreach (var row in SelectedRows)
            {
                var jobMat = row.ToObject<JobMaterial>();
                var poi = new PurchaseOrderItem();
                poi.Product.ID = jobMat.Product.ID;
                poi.Product.Code = jobMat.Product.Code;
                poi.Product.Name = jobMat.Product.Name;
                poi.Description = jobMat.Product.Name;
                // Quantity starts at 0 for the user to enter; product, style, dimensions and job
                // are copied from the summary row.
                poi.Qty = 0;
                poi.Dimensions.CopyFrom(jobMat.Dimensions, false);
                poi.Style.ID = jobMat.Style.ID;
                poi.Style.Code = jobMat.Style.Code;
                poi.Style.Description = jobMat.Style.Description;
                poi.Job.ID = jobMat.Job.ID;
                // Copies UnitSize again after CopyFrom, so the line keeps the summary row's unit
                // of measure.
                poi.Dimensions.UnitSize = jobMat.Dimensions.UnitSize;

                items.Add(poi);
            }

            table.LoadRows(items);
            // Closes the progress message opened at the start of this method before the table is
            // returned.
            Progress.Close();

            return table;
        }
    }
}
