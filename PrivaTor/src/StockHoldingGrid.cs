/*
 * Shows the stock holdings at one stock location, given by Location, and turns user actions on
 * them into StockMovement records. The toolbar buttons and the per-row menu cover receive, issue,
 * transfer, relocate, release allocations, convert dimensions and adjust value. Most actions build
 * linked issue/receipt pairs and pass them to SaveBatch, which saves a StockMovementBatch first
 * and stamps its ID on every movement before saving them. Receive and DoEdit reuse one lazily
 * created StockMovement editor grid. That grid's customise, validate and value-changed handlers
 * read the shared _action and _holding fields, so CheckStockMovementGrid must run before
 * EditItems. SelectItems and Reload keep the buttons and the row filter in step with Location and
 * the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.WPF;
using ObmeLor.DynamicGrid;
using ObmeLor.Clients;
using PrivaTor.Panels.Products.Locations;
using PRS.Shared;
using ObmeLor.Wpf;
using System.Windows;
using System.Windows.Controls;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public class StockHoldingGrid : DynamicDataGrid<StockHolding>
    {
        /// <summary>
        /// Action set by the latest CheckStockMovementGrid call; the editor handlers read it to
        /// choose editability and which validation rules apply.
        /// </summary>
        private MovementAction _action;
        /// <summary>
        /// Holding passed to the latest CheckStockMovementGrid call; StockMovementValidate compares
        /// issued quantities against its Available.
        /// </summary>
        private StockHolding _holding;

        private Button IssueButton;
        private Button ReceiveButton;
        private Button TransferButton;
        private Button AdjustValueButton;
        private Button RelocateButton;

        public StockHoldingGrid()
        {
            ColumnsTag = "StockHolding";
        }

        protected override void Init()
        {
            base.Init();

            // Every button starts disabled; SelectItems and Reload enable them once a Location and
            // a selection are known.
            ReceiveButton = AddButton("Receive", Lucide.circle_plus, ReceiveStock);
            ReceiveButton.IsEnabled = false;

            IssueButton = AddButton("Issue", Lucide.circle_x, IssueStock);
            IssueButton.IsEnabled = false;

            TransferButton = AddButton("Transfer", Lucide.split, TransferStock);
            // A left margin of 20 sets Transfer and Relocate apart from Receive and Issue; the
            // other margin sides are kept as they were.
            TransferButton.Margin = new Thickness(20, TransferButton.Margin.Top, TransferButton.Margin.Right, TransferButton.Margin.Bottom);
            TransferButton.IsEnabled = false;

            RelocateButton = AddButton("Relocate", Lucide.replace, RelocateStock);
            RelocateButton.IsEnabled = false;

            // Adjust Value sits at the right-hand end with a right margin of 10.
            AdjustValueButton = AddButton("Adjust Value", Lucide.lock_, AdjustValues, DynamicGridButtonPosition.Right);
            AdjustValueButton.Margin = new Thickness(
                AdjustValueButton.Margin.Left,
                AdjustValueButton.Margin.Top,
                10,
                AdjustValueButton.Margin.Bottom
            );

            // These fields stay in the row data without being shown, because the actions rebuild
            // holdings with ToObject and read IDs, codes, quantities, average value and dimensions
            // from them.
            HiddenColumns.Add(x => x.Product.ID);
            HiddenColumns.Add(x => x.Job.ID);
            HiddenColumns.Add(x => x.Job.JobNumber);
            HiddenColumns.Add(x => x.Job.Name);
            HiddenColumns.Add(x => x.Location.ID);
            HiddenColumns.Add(x => x.Location.Code);
            HiddenColumns.Add(x => x.Location.Description);
            HiddenColumns.Add(x => x.Style.ID);
            HiddenColumns.Add(x => x.Style.Code);
            HiddenColumns.Add(x => x.Qty);
            HiddenColumns.Add(x => x.Units);
            HiddenColumns.Add(x => x.Available);
            HiddenColumns.Add(x => x.AverageValue);
            HiddenColumns.Add(x => x.Dimensions.Unit.ID);
            HiddenColumns.Add(x => x.Dimensions.Unit.Description);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasHeight);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasLength);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasWidth);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasHeight);
            HiddenColumns.Add(x => x.Dimensions.Unit.HasQuantity);
            HiddenColumns.Add(x => x.Dimensions.Unit.Format);
            HiddenColumns.Add(x => x.Dimensions.Unit.Formula);
            HiddenColumns.Add(x => x.Dimensions.Length);
            HiddenColumns.Add(x => x.Dimensions.Width);
            HiddenColumns.Add(x => x.Dimensions.Height);
            HiddenColumns.Add(x => x.Dimensions.Quantity);
            HiddenColumns.Add(x => x.Dimensions.Value);
            HiddenColumns.Add(x => x.Dimensions.UnitSize);

            // Left-hand menu column whose items BuildMenu builds separately for each row.
            ActionColumns.Add(new DynamicMenuColumn(BuildMenu)
            {
                Position = DynamicActionColumnPosition.Left
            });
        }

        /// <summary>
        /// Asks for a new average value, then creates one batch and saves the movements that
        /// StockHolding.AdjustValue returns for each selected row against it. An empty or null
        /// selection returns false. It returns true only after the user confirms a value.
        /// </summary>
        private bool AdjustValues(Button arg1, CoreRow[] rows)
        {
            if (rows is not { Length: > 0 })
            {
                return false;
            }

            // DoubleEdit starts at 0 and accepts 0 to double.MaxValue with 4 decimals; cancelling
            // returns false without saving anything.
            double _newvalue = 0;

            if (DoubleEdit.Execute("New Average Value", 0, double.MaxValue, 4, ref _newvalue))
            {
                // The batch is saved first, inside the modal progress window, so it has an ID
                // before AdjustValue builds movements that reference it.
                Progress.ShowModal("Creating Batch", progress =>
                {
                    StockMovementBatch batch = new()
                    {
                        Type = StockMovementBatchType.Transfer,
                        Notes = "Stock Value Adjustment"
                    };
                    batch.Employee.ID = App.EmployeeID;
                    Client.Save(batch, "Stock value adjusted from holding grid");

                    progress.Report("Creating Movements");
                    // Each row's movements are saved in a separate call, with the progress text
                    // updated as it goes.
                    foreach (var holding in rows)
                    {
                        progress.Report("Adjusting Values");
                        List<StockMovement> newvalues = new();

                        var _holding = holding.ToObject<StockHolding>();

                        newvalues.AddRange(_holding.AdjustValue(_newvalue, batch));
                        progress.Report("Saving Movements");
                        Client.Save(newvalues, "Stock value adjusted from holding grid");
                    }
                });

                // The confirmation shows only after the modal progress window has closed.
                MessageWindow.ShowMessage("All Done", "Done");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Default visible columns; the hidden ones stay selectable because DoReconfigure turns on
        /// SelectColumns.
        /// </summary>
        public override DynamicGridColumns GenerateColumns()
        {
            DynamicGridColumns<StockHolding> StockHoldingGridColumns = new DynamicGridColumns<StockHolding>();

            StockHoldingGridColumns.Add(x => x.Product.Code, 120, "Product Code", "", Alignment.Right);
            StockHoldingGridColumns.Add(x => x.Product.Name, 0, "Product Name", "", Alignment.Left);
            StockHoldingGridColumns.Add(x => x.Job.JobNumber, 50, "Job", "", Alignment.Right);
            StockHoldingGridColumns.Add(x => x.Style.Description, 0, "Style", "", Alignment.Left);
            StockHoldingGridColumns.Add(x => x.Dimensions.UnitSize, 100, "Size", "", Alignment.Right);
            StockHoldingGridColumns.Add(x => x.Units, 70, "Units", "", Alignment.Right);
            StockHoldingGridColumns.Add(x => x.Available, 70, "Available", "", Alignment.Right);

            return StockHoldingGridColumns;
        }

        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);

            // Rows can't be added or deleted; editing needs edit permission on StockHolding, and
            // DoEdit turns an edit into a transfer instead of changing the holding.
            options.AddRows = false;
            options.EditRows = Security.CanEdit<StockHolding>();

            options.DeleteRows = false;
            options.RecordCount = true;
            options.SelectColumns = true;
            options.FilterRows = true;
        }

        /// <summary>
        /// When Available equals Units within tolerance, the menu shows only a disabled note.
        /// Otherwise it offers View Requisition Items, plus Release allocated stock for users
        /// allowed CanEditAllocatedJobRequisitions. Relocate Items is always added. Convert
        /// Dimensions appears only when the unit has dimensions and Available is above 0.
        /// </summary>
        private void BuildMenu(DynamicMenuColumn column, CoreRow row)
        {
            if (row == null)
                return;

            StockHolding holding = row.ToObject<StockHolding>();

            if (CoreUtils.IsEffectivelyEqual(holding.Available, holding.Units))
            {
                column.AddItem("(No Requisitions in this Holding", null, null, null).IsEnabled = false;
            }
            else
            {
                column.AddItem("View Requisition Items", null, ViewRequisitions_Click);

                if (Security.IsAllowed<CanEditAllocatedJobRequisitions>())
                {
                    // This overload passes the holding itself, so ReleaseAllocatedStock_Click
                    // receives it directly instead of a row.
                    column.GetMenu().AddItem("Release allocated stock", null, holding, ReleaseAllocatedStock_Click);
                }
            }

            column.AddSeparator();

            column.AddItem("Relocate Items", null, r =>
            {
                // Requisition items load when the item is clicked, so the relocation window sees
                // the current allocations.
                var items = holding.LoadRequisitionItems(true).ToArray();
                RelocateItems(holding, items);
            });

            if (holding.Dimensions.Unit.HasDimensions() && CoreUtils.IsEffectivelyGreaterThan(holding.Available, 0))
            {
                // The dialog gives the old and new available quantities and the new dimensions. An
                // issue of OldAvailable at the old dimensions and a receipt of NewAvailable at the
                // new ones are saved together as one linked transfer.
                column.AddItem("Convert Dimensions", null, r =>
                {
                    StockTransformWindow window = new StockTransformWindow(holding);
                    if (window.ShowDialog() == true)
                    {
                        StockMovement issue = holding.CreateMovement();
                        issue.Date = DateTime.Now;
                        issue.Issued = window.OldAvailable;
                        StockMovement receipt = holding.CreateMovement();
                        // The receipt is dated one tick after the issue, so the two movements keep
                        // a distinct order by date.
                        receipt.Date = issue.Date.AddTicks(1);
                        receipt.Dimensions.CopyFrom(window.Dimensions);
                        receipt.Received = window.NewAvailable;

                        StockMovement.LinkTransfers(issue, receipt);
                        SaveBatch(StockMovementBatchType.Transfer, [issue, receipt], "Converted Dimensions");

                        DoChanged();
                        Refresh(false, true);
                    }
                });
            }
        }

        /// <summary>
        /// Builds movements through the static overload, saves them in one Transfer batch, then
        /// raises the change and refreshes the grid.
        /// </summary>
        private void DoTransfer(StockHolding holding, IList<JobRequisitionItem> requiitems, Func<JobRequisitionItem, double?> getQuantity, Action<JobRequisitionItem, StockMovement, StockMovement> modify)
        {
            var updates = new List<StockMovement>();
            DoTransfer(holding, requiitems, getQuantity, modify, updates);
            SaveBatch(StockMovementBatchType.Transfer, updates);

            DoChanged();
            Refresh(false, true);
        }

        /// <summary>
        /// For each requisition item whose getQuantity result is non-null and non-zero, it creates
        /// an issue from the holding and a receipt from that issue. Both get the holding's average
        /// cost and the same timestamp and are linked as a transfer. Items returning null or 0 are
        /// skipped. For example, with quantities {A: 5} and items A and B, B is skipped and A
        /// yields Issued 5 and Received 5.
        /// </summary>
        private static void DoTransfer(StockHolding holding, IList<JobRequisitionItem> requiitems, Func<JobRequisitionItem, double?> getQuantity, Action<JobRequisitionItem, StockMovement, StockMovement> modify, List<StockMovement> updates)
        {
            foreach (var requi in requiitems)
            {
                if (getQuantity(requi) is { } qty && qty != 0)
                {
                    StockMovement stockout = holding.CreateMovement();
                    stockout.Cost = holding.AverageValue;
                    stockout.Date = DateTime.Now;
                    stockout.Employee.ID = App.EmployeeID;
                    // The receipt is created from the issue movement, not from the holding; the
                    // quantities are set only after both exist.
                    StockMovement stockin = stockout.CreateMovement();
                    stockin.Cost = holding.AverageValue;
                    stockin.Employee.ID = App.EmployeeID;
                    stockin.Date = stockout.Date;
                    stockout.Issued = qty;
                    stockin.Received = qty;

                    StockMovement.LinkTransfers(stockout, stockin);

                    // modify runs after linking, so callers only set requisition links, notes and,
                    // for relocations, the receipt's destination.
                    modify(requi, stockout, stockin);

                    updates.Add(stockout);
                    updates.Add(stockin);
                }
            }
        }

        /// <summary>
        /// Requisition entries with an empty ID are left out, so only real requisition items can be
        /// released.
        /// </summary>
        private void ReleaseAllocatedStock_Click(StockHolding holding)
        {
            var requiitems = holding.LoadRequisitionItems(true)
                .Where(x => x.ID != Guid.Empty)
                .ToList();

            var win = new StockHoldingRelocationWindow(holding, requiitems, StockHoldingRelocationWindow.RelocationMode.ReleaseAllocations);

            if (win.ShowDialog() ?? false)
            {
                var quantities = win.GetQuantities();

                DoTransfer(holding, requiitems,
                    x => quantities.TryGetValue(x.ID, out var v) ? v : null,
                    (requi, mout, min) =>
                    {
                        // The issue keeps the requisition link and the receipt has none. The
                        // quantity goes back in at the same location and job with no requisition
                        // attached.
                        mout.JobRequisitionItem.ID = requi.ID;
                        mout.Notes = $"Released from Job Requisition {requi.Requisition.Number}: {requi.Requisition.Description} for Job {requi.Job.JobNumber}";
                        min.JobRequisitionItem.ID = Guid.Empty;
                        min.Notes = $"Released from Job Requisition {requi.Requisition.Number}: {requi.Requisition.Description} for Job {requi.Job.JobNumber}";
                    });
            }
        }

        /// <summary>
        /// Prefills the window with the holding's current location and job. It then transfers each
        /// chosen quantity to the chosen target and job, with both sides keeping the requisition
        /// link.
        /// </summary>
        private void RelocateItems(StockHolding holding, JobRequisitionItem[] requiitems)
        {
            var win = new StockHoldingRelocationWindow(holding, requiitems, StockHoldingRelocationWindow.RelocationMode.Transfer)
            {
                OriginalTarget = new StockLocation { ID = holding.Location.ID, Code = holding.Location.Code, Description = holding.Location.Description },
                OriginalJob = new Job { ID = holding.Job.ID, JobNumber = holding.Job.JobNumber, Name = holding.Job.Name }
            };

            if (win.ShowDialog() ?? false)
            {
                var quantities = win.GetQuantities();
                var target = win.GetTargetLocation();

                DoTransfer(holding, requiitems,
                    x => quantities.TryGetValue(x.ID, out var v) ? v : null,
                    (requi, mout, min) =>
                    {
                        // Set left hand side
                        mout.JobRequisitionItem.ID = requi.ID;
                        mout.Notes = $"Moved to " + target.Code + " by " + App.EmployeeName;
                        // Set right hand side
                        min.Location.Clear();
                        min.Location.ID = target.ID;
                        // A null job from the window becomes a blank Job, which clears the job on
                        // the receipt.
                        min.Job.CopyFrom(win.Job ?? new Job());
                        min.JobRequisitionItem.ID = requi.ID;
                        min.Notes = $"Moved From " + holding.Location.Code + " by " + App.EmployeeName;
                    });
            }
        }

        /// <summary>
        /// Opens a read-only, single-select grid of requisition items that have a non-zero InStock.
        /// It lists only items whose IDs appear as JobRequisitionItem links on movements matching
        /// this holding's filter.
        /// </summary>
        private void ViewRequisitions_Click(CoreRow row)
        {
            if (row == null)
                return;

            StockHolding holding = row.ToObject<StockHolding>();
            var grid = (DynamicGridUtils.CreateDynamicGrid(typeof(DynamicDataGrid<>), typeof(JobRequisitionItem)) as DynamicDataGrid<JobRequisitionItem>)!;
            grid.Options.SelectColumns = true;
            grid.Options.AddRows = false;
            grid.Options.EditRows = false;
            grid.Options.DeleteRows = false;
            grid.Options.MultiSelect = false;
            // The filter applies only to JobRequisitionItem; other types get null.
            grid.OnDefineFilter += (type =>
            {
                if (type == typeof(JobRequisitionItem))
                {
                    return Filter<JobRequisitionItem>.Where(x => x.ID)
                        .InQuery(StockHolding.GetFilter(holding), x => x.JobRequisitionItem.ID)
                        .And(x => x.InStock)
                        .IsNotEqualTo(0);
                }
                return null;
            });
            var window = DynamicGridUtils.CreateGridWindow($"Job Requisition Items for stock holding", grid);

            window.ShowDialog();
        }

        /// <summary>
        /// Builds a receipt at the grid's Location and that location's job. CommitChanges makes
        /// these prefilled values the starting state before the editor opens in Receive mode. The
        /// first selected row only supplies _holding; the product is chosen in the editor. An empty
        /// selection returns false.
        /// </summary>
        private bool ReceiveStock(Button arg1, CoreRow[] rows)
        {
            if (rows.Length == 0)
            {
                return false;
            }

            StockMovement stockMovement = new StockMovement();
            stockMovement.Location.ID = Location.ID;
            stockMovement.Location.Code = Location.Code;
            stockMovement.Job.ID = Location.Job.ID;
            stockMovement.Job.JobNumber = Location.Job.JobNumber;
            stockMovement.Job.Name = Location.Job.Name;
            stockMovement.Location.Description = Location.Description;
            stockMovement.Date = DateTime.Now;
            stockMovement.Employee.ID = App.EmployeeID;
            stockMovement.Type = StockMovementType.Receipt;
            stockMovement.CommitChanges();

            StockHolding holding = rows[0].ToObject<StockHolding>();
            // EditItems returns whether OK was pressed; only then is the receipt saved in a
            // Receipt batch.
            bool okPressed = CheckStockMovementGrid(MovementAction.Receive, holding).EditItems([stockMovement]);
            if (okPressed)
            {
                DoChanged();
                SaveBatch(StockMovementBatchType.Receipt, [stockMovement]);
            }

            return okPressed;
        }

        /// <summary>
        /// Needs exactly one selected row and shows a message otherwise; it returns false even
        /// after issuing, because DoIssue refreshes on its own.
        /// </summary>
        private bool IssueStock(Button arg1, CoreRow[] rows)
        {
            if (rows is not { Length: 1 })
            {
                MessageWindow.ShowMessage("Please select an item to issue", "No selected items");
                return false;
            }

            StockHolding holding = rows.First().ToObject<StockHolding>();
            JobRequisitionItem[] requiitems = holding.LoadRequisitionItems(true).AsArray();

            DoIssue(holding, requiitems);
            return false;
        }

        /// <summary>
        /// Yields the issue to the chosen job. If that job differs from the holding's, it also
        /// yields a system transfer pair that moves the quantity from the holding's job to the
        /// issue's job. The pair is linked with the issue's Transaction. Example: holding on job A,
        /// window job B, qty 3 gives an issue of 3 for B, a system out of 3 from A and a system in
        /// of 3 to B. A null job becomes Guid.Empty, so a holding that has a job also gets a
        /// transfer pair.
        /// </summary>
        private IEnumerable<StockMovement> CreateIssue(StockHolding holding, IJob job, double qty, IJobRequisitionItem requi)
        {
            StockMovement issue = CreateMovementFromHolding(holding);
            issue.Job.ID = job?.ID ?? Guid.Empty;
            issue.Type = StockMovementType.Issue;
            issue.JobRequisitionItem.ID = requi.ID;
            issue.Issued = qty;
            issue.Notes = $"Issued by {App.EmployeeName}";
            issue.Date = DateTime.Now;
            yield return issue;

            // This compares against issue.Job.ID after it has been set from the chosen job.
            if (holding.Job.ID != issue.Job.ID)
            {
                // fake inter-job-transfer

                StockMovement xferout = CreateMovementFromHolding(holding);
                xferout.JobRequisitionItem.ID = requi.ID;
                xferout.Issued = qty;
                xferout.System = true;
                xferout.Notes = $"Issued by {App.EmployeeName}";
                xferout.Date = issue.Date;

                StockMovement xferin = CreateMovementFromHolding(holding);
                xferin.Job.ID = issue.Job.ID;
                xferin.JobRequisitionItem.ID = requi.ID;
                xferin.Received = qty;
                xferin.System = true;
                xferin.Notes = $"Issued by {App.EmployeeName}";
                xferin.Date = issue.Date;

                StockMovement.LinkTransfers(xferout, xferin, issue.Transaction);

                yield return xferout;
                yield return xferin;
            }
        }

        /// <summary>
        /// Opens the window in Issue mode with the holding's job as the starting job. After OK it
        /// collects CreateIssue movements for each item with a positive quantity and saves them in
        /// one Issue batch, then raises the change and refreshes.
        /// </summary>
        private void DoIssue(StockHolding holding, JobRequisitionItem[] requiitems)
        {
            var updates = new List<StockMovement>();

            var win = new StockHoldingRelocationWindow(holding, requiitems, StockHoldingRelocationWindow.RelocationMode.Issue)
            {
                OriginalJob = new Job { ID = holding.Job.ID, JobNumber = holding.Job.JobNumber }
            };

            if (win.ShowDialog() ?? false)
            {
                var quantities = win.GetQuantities();

                foreach (var requi in requiitems)
                {
                    // Only quantities above 0 are issued; missing entries or values of 0 or less
                    // are skipped.
                    if (quantities.TryGetValue(requi.ID, out var qty) && qty > 0)
                    {
                        updates.AddRange(CreateIssue(holding, win.Job, qty, requi));
                    }
                }

                SaveBatch(StockMovementBatchType.Issue, updates);
                DoChanged();
                Refresh(false, true);
            }
        }

        /// <summary>
        /// Needs exactly one selected row and goes through RelocateItems; it returns false either
        /// way.
        /// </summary>
        private bool TransferStock(Button arg1, CoreRow[] rows)
        {
            if (rows is not { Length: 1 })
            {
                return false;
            }

            StockHolding holding = rows.First().ToObject<StockHolding>();
            JobRequisitionItem[] requiitems = holding.LoadRequisitionItems(true).AsArray();

            RelocateItems(holding, requiitems);

            return false;
        }

        /// <summary>
        /// Repeats the location lookup until the user cancels, which returns false, or picks a
        /// location different from the current Location. Every selected holding is then moved in
        /// full, and all the movements go into a single Transfer batch.
        /// </summary>
        private bool RelocateStock(Button btn, CoreRow[] rows)
        {
            StockLocation target = null;
            while (true)
            {
                target = StockHoldingRelocationWindow.LookupLocation();
                if (target == null)
                {
                    return false;
                }

                if (target.ID != Location.ID)
                {
                    break;
                }

                MessageWindow.ShowMessage(
                    $"These items are already in {target.Code}; please select a different location.",
                    "Invalid transfer"
                );
            }

            var holdings = rows.ToArray<StockHolding>();
            List<StockMovement> updates = new List<StockMovement>();
            foreach (var holding in holdings)
            {
                var requiitems = holding.LoadRequisitionItems(true).AsIList();
                var ids = requiitems.Select(x => x.ID).Where(x => x != Guid.Empty).ToArray();
                // Sums Units for each requisition ID over this holding's movements. Example: item
                // R with movements of 10 and -4 transfers 6. Items with no movements get 0 from
                // GetValueOrDefault and DoTransfer skips them, while entries with an empty ID move
                // their own Qty.
                var quantities = Client
                    .Query<StockMovement>(StockHolding.GetFilter(holding).Combine(Filter<StockMovement>.Where(x => x.JobRequisitionItem.ID).InList(ids)), Columns.None<StockMovement>().Add(x => x.Units).Add(x => x.JobRequisitionItem.ID))
                    .ToObjects<StockMovement>()
                    .GroupBy(x => x.JobRequisitionItem.ID)
                    .ToDictionary(x => x.Key, x => x.Sum(a => a.Units));

                DoTransfer(holding, requiitems, x => x.ID == Guid.Empty ? x.Qty : quantities.GetValueOrDefault(x.ID),
                    (requi, mThis, mThat) =>
                    {
                        mThis.JobRequisitionItem.ID = requi.ID;
                        mThis.Notes = "Moved to " + target.Code + " by " + App.EmployeeName;

                        mThat.JobRequisitionItem.ID = requi.ID;
                        mThat.Notes = "Moved to " + target.Code + " by " + App.EmployeeName;

                        // Only the receipt side moves to the target; job and requisition link are
                        // unchanged on both sides.
                        mThat.Location.Clear();
                        mThat.Location.ID = target.ID;
                    }, updates);
            }

            SaveBatch(StockMovementBatchType.Transfer, updates);

            DoChanged();
            Refresh(false, true);
            return true;
        }

        /// <summary>
        /// Editing a row becomes a transfer. A movement built from the holding with Received =
        /// Available opens in Transfer mode, where the user changes location, job or style. On OK,
        /// a linked outgoing movement from the original holding is built and saved with the edited
        /// one in a Transfer batch. The grid refreshes whether or not OK was pressed.
        /// </summary>
        protected override void DoEdit()
        {
            StockHolding holding = SelectedRows.FirstOrDefault()?.ToObject<StockHolding>();

            if (holding == null)
                return;

            {
                StockMovement stockMovementEdit = CreateMovementFromHolding(holding);
                stockMovementEdit.Received = holding.Available;
                stockMovementEdit.Type = StockMovementType.Transfer;
                bool okPressed = CheckStockMovementGrid(MovementAction.Transfer, holding).EditItems(new StockMovement[] { stockMovementEdit });
                List<StockMovement> updates = new List<StockMovement>() { stockMovementEdit };

                if (okPressed)
                {
                    StockMovement xferin = CreateMovementFromHolding(holding);
                    // The outgoing quantity copies whatever Received value the user confirmed.
                    xferin.Issued = stockMovementEdit.Received;

                    xferin.LinkAsTransferOut(stockMovementEdit);

                    List<string> notesInParts = new List<string> { };
                    // Notes list only the fields that changed, with an empty job number shown as
                    // "General Stock". Example: location changed to B2 and style to S1 gives
                    // "Transferred to B2 / S1". The edited movement's notes follow, without the
                    // "Transferred from" lines that StockMovementValidate added.
                    if (stockMovementEdit.Location.ID != xferin.Location.ID)
                        notesInParts.Add(stockMovementEdit.Location.Code);
                    if (stockMovementEdit.Job.ID != xferin.Job.ID)
                        notesInParts.Add(string.IsNullOrEmpty(stockMovementEdit.Job.JobNumber) ? "General Stock" : stockMovementEdit.Job.JobNumber);
                    if (stockMovementEdit.Style.ID != xferin.Style.ID)
                        notesInParts.Add(stockMovementEdit.Style.Code);

                    xferin.Notes =
                        $"Transferred to {string.Join(" / ", notesInParts.Where(x => !string.IsNullOrWhiteSpace(x)))}{(string.IsNullOrWhiteSpace(stockMovementEdit.Notes) ? "" : "\n")}{string.Join("\n", stockMovementEdit.Notes.Split('\n').Where(x => !x.StartsWith("Transferred from ")))}";
                    xferin.System = true;

                    Client.Save(xferin, "");
                    updates.Add(xferin);
                }

                if (okPressed)
                {
                    DoChanged();
                    SaveBatch(StockMovementBatchType.Transfer, updates.ToArray());
                }

                Refresh(false, true);
            }
        }

        /// <summary>
        /// Location whose holdings are listed; Reload, SelectItems and CreateMovementFromHolding
        /// all read it. A null Location shows no rows.
        /// </summary>
        public IStockLocation Location
        {
            get;
            set;
        }

        /// <summary>
        /// Receive needs a Location with a non-empty ID, and Issue needs that plus any selection.
        /// Transfer needs exactly one row and Relocate one or more. Adjust Value needs all selected
        /// rows to share one (Product.ID, Dimensions.Value) pair. Example: two rows with the same
        /// product and value form one group and enable it; different values disable it.
        /// </summary>
        protected override void SelectItems(CoreRow[] rows)
        {
            base.SelectItems(rows);

            var nrows = rows?.Length ?? 0;

            ReceiveButton.IsEnabled = Location != null && Location.ID != Guid.Empty;
            IssueButton.IsEnabled = Location != null && Location.ID != Guid.Empty && nrows > 0;
            if(Location == null || Location.ID == Guid.Empty || nrows == 0) 
            {
                TransferButton.IsEnabled = false;
                RelocateButton.IsEnabled = false;
            }
            else if(nrows == 1) 
            {
                TransferButton.IsEnabled = true;
                RelocateButton.IsEnabled = true;
            }
            else
            {
                TransferButton.IsEnabled = false;
                RelocateButton.IsEnabled = true;
            }

            // With null rows, values is null, so Count() == 1 is false and Adjust Value stays
            // disabled.
            var values = rows?.GroupBy(x => new Tuple<Guid, double>(
                x.Get<StockHolding, Guid>(c => c.Product.ID, true), 
                x.Get<StockHolding, double>(c => c.Dimensions.Value, true))
            ) ?? null;

            AdjustValueButton.IsEnabled = Location != null && Location.ID != Guid.Empty && values?.Count() == 1;
        }

        /// <summary>
        /// Restricts rows to Location, and a null Location adds a None filter so the grid stays
        /// empty. The Receive state is refreshed here because it doesn't depend on the selection.
        /// </summary>
        protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            ReceiveButton.IsEnabled = Location != null && Location.ID != Guid.Empty;
            if (Location == null)
                criteria.Add(new Filter<StockHolding>().None());
            else
                criteria.Add(Filter<StockHolding>.Where(x => x.Location.ID).IsEqualTo(Location.ID));

            base.Reload(criteria, columns, ref sort, token, action);
        }

        /// <summary>
        /// Which action the shared editor grid is currently set up for.
        /// </summary>
        private enum MovementAction
        {
            Receive,
            Issue,
            Transfer
        }

        /// <summary>
        /// Places the movement at the grid's Location, not the holding's, and copies the product,
        /// job, style, dimensions and average cost. CommitChanges makes these the original values,
        /// so the Transfer check in StockMovementValidate can detect later edits with
        /// HasOriginalValue.
        /// </summary>
        private StockMovement CreateMovementFromHolding(StockHolding holding)
        {
            StockMovement stockMovement = new StockMovement();
            stockMovement.Date = DateTime.Now;

            stockMovement.Location.ID = Location.ID;
            stockMovement.Location.Code = Location.Code;
            stockMovement.Location.Description = Location.Description;

            stockMovement.Product.ID = holding.Product.ID;
            stockMovement.Job.ID = holding.Job.ID;
            stockMovement.Job.JobNumber = holding.Job.JobNumber;
            stockMovement.Style.ID = holding.Style.ID;
            stockMovement.Style.Code = holding.Style.Code;
            stockMovement.Employee.ID = App.EmployeeID;

            stockMovement.Dimensions.CopyFrom(holding.Dimensions);

            stockMovement.Cost = holding.AverageValue;
            stockMovement.CommitChanges();
            return stockMovement;
        }

        /// <summary>
        /// Saves the batch first to get its ID, then assigns that ID to every movement and saves
        /// them in one call. A message overrides both the batch notes and the audit text. Without
        /// one, the notes use the type name, for example "Transfer batch created from Desktop Stock
        /// Location Screen".
        /// </summary>
        private static void SaveBatch(StockMovementBatchType type, IList<StockMovement> movements, string message = null)
        {
            var batch = new StockMovementBatch { Type = type, Notes = message ?? $"{type.ToString()} batch created from Desktop Stock Location Screen" };
            batch.Employee.ID = App.EmployeeID;
            new Client<StockMovementBatch>().Save(batch, message ?? $"created from Desktop Stock Location Screen");

            foreach (var mv in movements)
            {
                mv.Batch.ID = batch.ID;
            }
            new Client<StockMovement>().Save(movements, message ?? "Updating batch from Desktop Stock Location Screen");
        }

        /// <summary>
        /// Editor grid created on first use and reused for every later edit.
        /// </summary>
        private DynamicDataGrid<StockMovement> smg;

        /// <summary>
        /// Stores the action and holding for the handlers on every call. The handlers are attached
        /// only when the grid is first created, so they are never added twice.
        /// </summary>
        private DynamicDataGrid<StockMovement> CheckStockMovementGrid(MovementAction action, StockHolding holding)
        {
            _action = action;
            _holding = holding;

            if (smg == null)
            {
                smg = new DynamicDataGrid<StockMovement>();
                smg.OnCustomiseEditor += StockMovementCustomiseEditor;
                smg.OnValidate += StockMovementValidate;
                smg.OnEditorValueChanged += StockMovementValueChanged;
            }
            return smg;
        }

        /// <summary>
        /// When Location.Job.ID changes to a non-empty job, every item's Job.ID is set to it and
        /// the Job editor is locked. An empty job restores each item's original Job.ID, or its
        /// current one, and unlocks the editor. The returned dictionary carries the changed editor
        /// values.
        /// </summary>
        private Dictionary<string, object> StockMovementValueChanged(IDynamicEditorForm form, string name, object value)
        {
            var result = new Dictionary<string, object>();
            if (name.Equals("Location.Job.ID"))
            {
                var control = form.FindEditor("Job.ID");
                if (!value.Equals(Guid.Empty))
                {
                    result = DynamicGridUtils.UpdateEditorValue(form.Items, "Job.ID", value);
                }
                else
                {
                    foreach (StockMovement item in form.Items)
                    {
                        result = DynamicGridUtils.UpdateEditorValue(
                            new[] { item },
                            "Job.ID",
                            item.Job.HasOriginalValue("ID") ? item.Job.GetOriginalValue(x => x.ID) : item.Job.ID
                        );
                    }
                }
                control.IsEnabled = value.Equals(Guid.Empty);
            }
            return result;
        }

        /// <summary>
        /// Checks for a zero quantity on both sides, over-issuing beyond _holding.Available in
        /// Issue mode, and a blank product or location. Only when those pass does Transfer mode
        /// require a change of location, job or style. It also prefixes each item's notes with the
        /// original values. Example: a job change from an empty job number gives "Transferred from
        /// General Stock".
        /// </summary>
        private void StockMovementValidate(object sender, StockMovement[] items, List<string> errors)
        {
            if (items.Any(x => x.Received == 0 && x.Issued == 0))
            {
                errors.Add("Quantity may not be zero");
            }
            else if (_action == MovementAction.Issue && _holding != null && items.Any(x => x.Issued > _holding.Available))
            {
                errors.Add($"Quantity may not be greater than available stock ({_holding.Available})");
            }

            if (items.Any(x => x.Product.ID == Guid.Empty))
                errors.Add("Product may not be blank");

            if (items.Any(x => x.Location.ID == Guid.Empty))
                errors.Add("Location may not be blank");

            if (!(errors.Any()) && _action == MovementAction.Transfer)
            {
                // Must be a change of Location, Style or Job
                foreach (var item in items)
                {
                    List<string> changes = new List<string>();
                    if (item.Location.HasOriginalValue(x => x.ID))
                        changes.Add(item.Location.GetOriginalValue(x => x.Code));
                    if (item.Job.HasOriginalValue(x => x.ID))
                    {
                        string job = item.Job.GetOriginalValue(x => x.JobNumber);
                        if (string.IsNullOrEmpty(job))
                            job = "General Stock";
                        changes.Add(job);
                    }
                    if (item.Style.HasOriginalValue(x => x.ID))
                        changes.Add(item.Style.GetOriginalValue(x => x.Code));

                    // These notes are changed during validation; DoEdit later strips these
                    // "Transferred from" lines when it builds the outgoing notes.
                    if (changes.Any())
                    {
                        item.Notes = $"Transferred from {string.Join(" / ", changes.Where(x => !string.IsNullOrWhiteSpace(x)))}{(string.IsNullOrWhiteSpace(item.Notes) ? "" : "\n")}{item.Notes}";
                    }
                    else
                    {
                        errors.Add("Transfers must change either Location, Style or Job");
                    }
                }
            }

        }

        /// <summary>
        /// Sets each editor's editability by action. Receive can edit Product, UnitSize, Received
        /// and Issued. Transfer can edit Received, Issued and, when the first item has a valid job,
        /// Job.ID. Issue leaves both quantity columns read-only. Both quantity columns are
        /// captioned "Quantity".
        /// </summary>
        private void StockMovementCustomiseEditor(IDynamicEditorForm sender, StockMovement[] items, DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals("Location.ID"))
            {
                editor.Editable = (_action == MovementAction.Transfer) ? Editable.ReadOnly : Editable.Disabled;
            }

            if (column.ColumnName.Equals("Product.ID"))
            {
                editor.Editable = (_action == MovementAction.Receive) ? Editable.Editable : Editable.ReadOnly;
            }

            if (column.ColumnName.Equals("Product.NettCost"))
            {
                editor.Editable = Editable.Disabled;
            }
            
            if (column.ColumnName.Equals("Style.ID"))
            {
                editor.Editable = (_action == MovementAction.Receive || _action == MovementAction.Transfer) ? Editable.ReadOnly : Editable.Disabled;
            }

            if (column.ColumnName.Equals("UnitSize"))
            {
                editor.Editable = (_action == MovementAction.Receive) ? Editable.Editable : Editable.ReadOnly;
            }

            if (column.ColumnName.Equals("Job.ID"))
            {
                editor.Editable = (_action != MovementAction.Receive && items?.FirstOrDefault()?.Job.IsValid() is true) ? Editable.Editable : Editable.ReadOnly;
            }

            if (column.ColumnName.Equals("Received"))
            {
                editor.Editable = (_action == MovementAction.Receive || _action == MovementAction.Transfer) ? Editable.Editable : Editable.ReadOnly;
                editor.Caption = "Quantity";
            }

            if (column.ColumnName.Equals("Issued"))
            {
                editor.Editable = (_action == MovementAction.Issue) ? Editable.ReadOnly : Editable.Editable;
                editor.Caption = "Quantity";
            }
        }
    }
}
