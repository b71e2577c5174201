/*
 * Shows stock holdings as selectable rows from which quantities can be issued, with a per-row
 * button that releases a holding's job allocations back to general stock. Each StockSelectionItem
 * wraps one StockHolding and its requisition item. Before each reload, the grid converts every
 * holding's units into TargetDimensions and resets the issued amount and the maximum. Rows whose
 * holding dimensions differ from the target get a warning icon and a tooltip, in a column added
 * only when at least one row mismatches. After a release, OnStockReleased is raised so the owner
 * can react.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

using PrivaTor.Panels.Products.Locations;
using PRSDimensionUtils;

namespace PrivaTor
{
    /// <summary>
    /// One selectable row; Area, Location and Style dereference Holding, so Holding must be set
    /// before the row is displayed.
    /// </summary>
    public class StockSelectionItem : JobRequisitionItemSelectionItem
    {
        public string Area => Holding.Location.Area.Code;
        /// <summary>
        /// Uses the fixed label "Unrequisitioned Items" only when JRI is null.
        /// </summary>
        public string Requisition => JRI != null ? $"{JRI.Job.JobNumber}: #{JRI.Requisition.Number} ({JRI.Requisition.Description})" : "Unrequisitioned Items";
        public string Location => Holding.Location.Code;
        public string Style => Holding.Style.Code;

        public StockHolding Holding { get; set; }

        /// <summary>
        /// Set by whoever builds the rows; it drives both the warning image and the tooltip.
        /// </summary>
        public bool DimensionsMismatch { get; set; }
    }

    public class StockSelectionGrid : JobRequisitionItemSelectionGrid<StockSelectionItem>
    {
        public StockDimensions TargetDimensions { get; set; }
        public event Action OnStockReleased;

        public bool ShowRequisition { get; set; }

        /// <summary>
        /// Created once in the constructor and inserted as the first column in OnColumnsLoaded when
        /// any item mismatches.
        /// </summary>
        private DynamicImageColumn WarningColumn;

        private static readonly ImageSource _warningImage = PRS.Shared.Lucide.circle_alert;

        public StockSelectionGrid()
        {
            WarningColumn = new DynamicImageColumn(Warning_Image)
            {
                ToolTip = Warning_ToolTip
            };
        }

        protected override void Init()
        {
            base.Init();
            // Adds an untitled action column, 120 wide, holding a Release Stock button for each
            // row.
            ActionColumns.Add(new DynamicTemplateColumn(ReleaseStockColumn_Template)
            {
                HeaderText = "",
                Width = 120
            });
        }

        private FrameworkElement ReleaseStockColumn_Template(CoreRow row)
        {
            // The item loaded here is captured by the button's click handler below.
            var item = LoadItem(row);

            var btn = new Button()
            {
                Content = "Release Stock",
                Margin = new Thickness(5),
                Padding = new Thickness(5, 0, 5, 0)
            };
            btn.Click += (o,e) => ReleaseStock_Click(item);

            return btn;
        }

        /// <summary>
        /// Asks the user how much of each allocated requisition item to release. It then builds a
        /// linked issue/receive movement pair for each item with a positive quantity, saves them in
        /// one Adjust batch, reduces the holding's units and refreshes the grid.
        /// </summary>
        private void ReleaseStock_Click(StockSelectionItem item)
        {
            var holding = item.Holding;

            // Get all JRI's that are 'allocated'
            var jris = holding
                .LoadRequisitionItems(true)
                .Where(x => x.ID != Guid.Empty)
                .ToList();

            var wnd = new StockHoldingRelocationWindow(holding, jris, StockHoldingRelocationWindow.RelocationMode.ReleaseAllocations);
            // Cancelling the relocation dialog leaves everything unchanged.
            if (wnd.ShowDialog() != true)
                return;

            var quantities = wnd.GetQuantities();

            var movements = new List<StockMovement>();
            double released = 0;
            foreach (var jri in jris)
            {
                // Items missing from the dialog's quantities, or with quantity zero or less, are
                // skipped; e.g. quantities {A: 3, B: 0} yield one pair for A, and released becomes
                // 3.
                if (quantities.TryGetValue(jri.ID, out var qty) && qty > 0)
                {
                    // create a stock movement to move from holding to general stock
                    var gen = holding.CreateMovement();
                    gen.Employee.ID = App.EmployeeID;
                    gen.Date = DateTime.Now;
                    gen.Cost = holding.AverageValue;
                    gen.JobRequisitionItem.ID = jri.ID;
                    gen.Issued = qty;
                    gen.Notes = $"Released to general stock from Job {jri.Job.JobNumber}";

                    // and a matching stock movement receiving the quantity into general stock
                    var genfrom = gen.CreateMovement();
                    genfrom.Employee.ID = App.EmployeeID;
                    genfrom.Date = gen.Date;
                    genfrom.Cost = holding.AverageValue;
                    // Job and requisition item are both cleared on this receiving side, while gen
                    // keeps jri.ID on its issuing side.
                    genfrom.Job.ID = Guid.Empty;
                    genfrom.JobRequisitionItem.ID = Guid.Empty;
                    genfrom.Received = qty;
                    genfrom.Notes = $"Released to general stock from Job {jri.Job.JobNumber}";

                    StockMovement.LinkTransfers(gen, genfrom);

                    movements.Add(gen);
                    movements.Add(genfrom);

                    released += qty;
                }
            }

            // No batch is created when no item had a positive quantity.
            if (movements.Count == 0)
                return;

            // Create a new batch and set these movements into it
            var batch = new StockMovementBatch()
            {
                TimeStamp = DateTime.Now,
                Type = StockMovementBatchType.Adjust,
                Notes = "Released stock to general stock"
            };
            // The batch is saved first so that its ID can be copied onto each movement before the
            // movements are saved.
            Client.Save(batch, "Created for releasing stock");
            foreach (var movement in movements)
                movement.Batch.ID = batch.ID;

            Client.Save(movements, "Created from Reservation Management Screen");

            // The local holding's units are reduced by the total released; e.g. 5 units with 5
            // released leaves 0, which is not effectively above zero, so the row is removed.
            holding.Units -= released;

            if (!holding.Units.IsEffectivelyGreaterThan(0))
                Items.Remove(item);

            Refresh(false);

            OnStockReleased?.Invoke();
        }

        private FrameworkElement Warning_ToolTip(DynamicActionColumn column, CoreRow row)
        {
            if (row == null)
                return null;

            var item = LoadItem(row);

            if (item.DimensionsMismatch)
            {
                // TargetDimensions may be null, in which case the second line shows an empty size.
                return column.TextToolTip($"The dimension size of this holding is '{item.Holding.Dimensions.UnitSize}'.\n" 
                    + $"If you allocate from this holding, the holding will be first converted into '{TargetDimensions?.UnitSize}'");
            }

            return null;
        }

        private ImageSource Warning_Image(CoreRow row)
        {
            if (row == null)
                return null;

            var item = LoadItem(row);

            if (!item.DimensionsMismatch)
                return null;

            return _warningImage;
        }

        protected override void OnColumnsLoaded(List<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
        {
            base.OnColumnsLoaded(columns, groupings);

            // The warning column is inserted only when some loaded item mismatches, so a grid
            // whose holdings all match shows no icon column.
            if (Items.Any(x => x.DimensionsMismatch))
            {
                columns.Insert(0, WarningColumn);
            }
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns();

            // With requisitions shown, the three location columns get a fixed width of 120 and
            // Requisition gets width 0; otherwise all three location columns use width 0.
            if (ShowRequisition)
            {
                result.Add<StockSelectionItem>(x => x.Area, 120, "Area", "", alignment: Alignment.MiddleCenter);
                result.Add<StockSelectionItem>(x => x.Location, 120, "Location", "", alignment: Alignment.MiddleCenter);
                result.Add<StockSelectionItem>(x => x.Style, 120, "Style", "", alignment: Alignment.MiddleCenter);
                result.Add<StockSelectionItem>(x => x.Requisition, 0, "Requisition", "", alignment: Alignment.MiddleLeft);
            }
            else
            {
                result.Add<StockSelectionItem>(x => x.Area, 0, "Area", "", alignment: Alignment.MiddleCenter);
                result.Add<StockSelectionItem>(x => x.Location, 0, "Location", "", alignment: Alignment.MiddleCenter);
                result.Add<StockSelectionItem>(x => x.Style, 0, "Style", "", alignment: Alignment.MiddleCenter);
            }

            return result;
        }

        protected override void Reload(Filters<StockSelectionItem> criteria, Columns<StockSelectionItem> columns, ref SortOrder<StockSelectionItem> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            // during reload, convert the holding's units into the target dimensions
            foreach (var item in Items)
            {
                // Converts the holding's units using a copy of its dimensions; the converted value
                // is discarded.
                var (qty, _) = DimensionUtils.ConvertDimensions(item.Holding.Dimensions.Copy(), item.Holding.Units, item.Holding.AverageValue, Client<ProductDimensionUnit>.Provider);

                // Issued is reset to 0 and MaxValue is set to the new Quantity on every reload, so
                // earlier selections are cleared.
                item.Issued = 0;
                // With a target, the converted quantity is scaled by the holding's dimension value
                // over the target's; e.g. qty 4, holding value 2 and target value 1 give 8.
                // Without a target, the converted quantity is used as is.
                item.Quantity = TargetDimensions != null ? qty * item.Holding.Dimensions.Value / TargetDimensions.Value : qty;
                item.MaxValue = item.Quantity;
            }

            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
