/*
 * Runs a stocktake over the stock locations passed in as rows. Setup loads every holding with
 * positive units at those locations into editable rows, then splits each row by the job
 * requisition items its stock movements were allocated to. The user enters counted quantities in
 * the grid and can pre-fill, zero or export them. On OK the counts are checked, and one batch of
 * stocktake movements is saved for the differences from the loaded figures. After that, each
 * location's last stocktake is set to today.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;
using PRS.Shared;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    public partial class StockTakeWindow : Window
    {
        /// <summary>
        /// Rows shown in the grid, after the split by requisition allocation. Both the button
        /// handlers and the movement builder read and change these same objects.
        /// </summary>
        private List<StockTakeHolding>     StockTakeHoldings = new();
        /// <summary>
        /// Holdings exactly as they were loaded. CompareHoldingsAndCreateMovements only checks
        /// whether a row's ID appears here to decide if the row is a change to existing stock or
        /// entirely new stock.
        /// </summary>
        private List<StockHolding>         OriginalHoldings  = new();
        /// <summary>
        /// Rows passed in by the caller; each one supplies a StockLocation ID, both for loading
        /// holdings and for stamping locations when the stocktake finishes.
        /// </summary>
        private CoreRow[] Rows;
        /// <summary>
        /// Looked up during Setup from the employee linked to the current user; stays empty when no
        /// such employee exists.
        /// </summary>
        private Guid      EmployeeID = Guid.Empty;

        /// <summary>
        /// The grid must be configured, through Setup, only after InitializeComponent has created
        /// the Holdings control.
        /// </summary>
        public StockTakeWindow(CoreRow[] rows)
        {
            InitializeComponent();
            Rows = rows;
            Setup();
        }

        /// <summary>
        /// Configures the grid first and then loads data inside a modal progress dialog. QueryList
        /// must run before ExpandHoldingsIntoAllocations, because the split reads the rows that
        /// QueryList fills.
        /// </summary>
        private void Setup()
        {
            SetupStockHoldingGrid();

            Progress.ShowModal("Loading", progress =>
            {
                EmployeeID = new Client<Employee>()
                    .Query(FilterBuilder.IsEqualTo<Employee, Guid>(x => x.User.ID,
                        ClientFactory.UserGuid))
                    .Rows.FirstOrDefault()
                    ?.Get<Employee, Guid>(x => x.ID, true) ?? Guid.Empty;

                QueryList(Rows.Select(x => x.Get<StockLocation, Guid>(c => c.ID, true)));
                ExpandHoldingsIntoAllocations();
                // The loading work runs inside the progress callback, so the grid's items are
                // assigned and refreshed through the dispatcher on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    Holdings.Items = StockTakeHoldings;
                    Holdings.Refresh(true, true);
                });
            });
        }

        /// <summary>
        /// The grid allows adding rows and editing cells in place, but not deleting or full-form
        /// editing; row-level checks and adjustments are hooked in through the validate, save and
        /// editor events.
        /// </summary>
        private void SetupStockHoldingGrid()
        {
            Holdings.Reconfigure(options =>
            {
                options.EditRows   = false;
                options.DeleteRows = false;
                options.ImportData = false;
                options.ExportData = false;
                options.SelectColumns = false;
                options.RecordCount   = true;
                options.AddRows       = true;
                options.DirectEdit    = true;
            });

            Holdings.OnCustomiseEditor                += Page_OnCustomiseEditor;
            Holdings.OnValidate                       += Page_OnValidate;
            Holdings.OnBeforeSave                     += Page_OnSave;

            Holdings.AddButton("Pre-Fill Actual Qty", Lucide.copy, FillValues);
            Holdings.AddButton("Reset Actual Qty to Zero", Lucide.refresh_cw, ClearValues);
            Holdings.AddButton("Export", Lucide.xls, Export);
        }

        /// <summary>
        /// Loads holdings at the given locations whose Units are above zero, so empty holdings
        /// never appear in the count. For each one it keeps the loaded object in OriginalHoldings
        /// and builds a grid row. That row's OriginalQty and NewQty both start at the held units,
        /// so an untouched row produces no difference later.
        /// </summary>
        private void QueryList(IEnumerable<Guid> ids)
        {
            foreach (var bom in new Client<StockHolding>()
                         .Query(Filter<StockHolding>.Where(x => x.Location.ID)
                                             .InList(ids.ToArray())
                                             .And(x => x.Units)
                                             .IsGreaterThan(0),
                             Columns.None<StockHolding>().Add(x => x.ID, x=>x.Qty, x=>x.Units,
                                 x => x.Job.ID, x=>x.Job.JobNumber, 
                                 x => x.Product.ID, x=>x.Product.Code, x=> x.Product.Name,
                                 x => x.Style.ID, x=>x.Style.Code, x=>x.Style.Description,
                                 x=>x.Location.ID, x=> x.Location.Code, x=>x.Location.Description,
                                 x=> x.Dimensions.Unit.ID, x=>x.Dimensions.UnitSize, x=>x.Dimensions.Unit.Format,
                                 x=> x.Dimensions.Unit.Formula, x=>x.Dimensions.Unit.HasLength, x=>x.Dimensions.Unit.HasHeight,
                                 x=> x.Dimensions.Unit.HasWeight, x=>x.Dimensions.Unit.HasWidth, x=>x.Dimensions.Unit.HasQuantity,
                                 x=> x.Dimensions.Quantity, x=>x.Dimensions.Length, x=>x.Dimensions.Height, x=>x.Dimensions.Width, x=>x.Dimensions.Weight )).Rows)
            {
                StockHolding holding = bom.ToObject<StockHolding>();
                OriginalHoldings.Add(holding);
                StockTakeHolding st = new StockTakeHolding();
                st.ID          = holding.ID;
                st.OriginalQty = holding.Units;
                st.NewQty      = holding.Units;
                st.Job.ID      = holding.Job.ID;
                st.Job.JobNumber = holding.Job.JobNumber;
                st.Product.ID  = holding.Product.ID;
                st.Product.Code = holding.Product.Code;
                st.Product.Name = holding.Product.Name;
                st.Style.ID      = holding.Style.ID;
                st.Style.Code    = holding.Style.Code;
                st.Style.Description = holding.Style.Description;
                st.Location.ID   = holding.Location.ID;
                st.Location.Code = holding.Location.Code;
                st.Location.Description = holding.Location.Description;
                // Dimensions are copied whole, including unit and size, because later grouping and
                // matching use the unit ID and UnitSize.
                st.Dimensions.CopyFrom(holding.Dimensions);
                StockTakeHoldings.Add(st);
            }
        }

        /// <summary>
        /// Called on items before the grid saves them, so each row's dimensions are recalculated
        /// from its entered values first.
        /// </summary>
        private void Page_OnSave(IDynamicEditorForm editor, BaseObject[] items)
        {
            foreach (StockTakeHolding item in items.Cast<StockTakeHolding>())
            {
                item.UpdateDimensions();
            }
        }

        /// <summary>
        /// Each flag latches to true once any item fails its check, so every error message is added
        /// at most once, whatever the number of bad rows. NewQty at or below 0.0001 counts as zero;
        /// product and location must be valid references.
        /// </summary>
        private void Page_OnValidate(object sender, StockTakeHolding[] items, List<string> errors)
        {
            bool quantityInvalid = false;
            bool productEmpty    = false;
            bool locationEmpty   = false;

            foreach (StockTakeHolding holding in items)
            {
                quantityInvalid = quantityInvalid || holding.NewQty <= 0.0001F;
                productEmpty    = productEmpty    || !holding.Product.IsValid();
                locationEmpty   = locationEmpty   || !holding.Location.IsValid();
            }

            if (quantityInvalid)
            {
                errors.Add("Quantity may not be zero");
            }

            if (productEmpty)
            {
                errors.Add("Product may not be blank");
            }

            if (locationEmpty)
            {
                errors.Add("Location may not be blank");
            }
        }

        /// <summary>
        /// Column names are dotted property paths, so the dimension checks build names such as
        /// Dimensions.Length. Loaded quantities, all dimension values and the requisition
        /// description are read-only; only NewQty, captioned Qty, stays editable among these.
        /// </summary>
        private void Page_OnCustomiseEditor(IDynamicEditorForm sender, StockTakeHolding[] items,
            DynamicGridColumn column, BaseEditor editor)
        {
            if (column.ColumnName.Equals(nameof(StockTakeHolding.OriginalQty)))
            {
                editor.Editable = Editable.Never;
            }
            if (column.ColumnName.Equals(nameof(StockTakeHolding.NewQty)))
            {
                editor.Caption = "Qty";
            }

            if (column.ColumnName.Equals(nameof(StockTakeHolding.Dimensions) + "." +
                                         nameof(StockTakeHolding.Dimensions.Quantity)))
            {
                editor.Editable = Editable.Never;
            }
            
            if (column.ColumnName.Equals(nameof(StockTakeHolding.Dimensions) + "." +
                                         nameof(StockTakeHolding.Dimensions.Length)))
            {
                editor.Editable = Editable.Never;
            }

            if (column.ColumnName.Equals(nameof(StockTakeHolding.Dimensions) + "." +
                                         nameof(StockTakeHolding.Dimensions.Weight)))
            {
                editor.Editable = Editable.Never;
            }

            if (column.ColumnName.Equals(nameof(StockTakeHolding.Dimensions) + "." +
                                         nameof(StockTakeHolding.Dimensions.Height)))
            {
                editor.Editable = Editable.Never;
            }

            if (column.ColumnName.Equals(nameof(StockTakeHolding.Dimensions) + "." +
                                         nameof(StockTakeHolding.Dimensions.Width)))
            {
                editor.Editable = Editable.Never;
            }
            
            if (column.ColumnName.Equals(nameof(StockTakeHolding.RequisitionDescription)))
            {
                editor.Editable = Editable.Never;
            }
        }

        /// <summary>
        /// Returns false without touching any row when the user declines; otherwise calls ClearQty
        /// on every grid row and returns true.
        /// </summary>
        private bool ClearValues(Button? arg1, CoreRow[]? arg2)
        {
            if (MessageBox.Show("This will clear all new quantities entered. Proceed?",
                    "Warning", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }

            foreach (StockTakeHolding st in Holdings.Items)
            {
                st.ClearQty();
            }

            return true;
        }

        /// <summary>
        /// Same confirm-then-apply pattern as ClearValues, but PreFillQty is called on each row
        /// instead of ClearQty.
        /// </summary>
        private bool FillValues(Button? arg1, CoreRow[]? rows)
        {
            if (MessageBox.Show("This will prefill all new quantities with the original quantity. Proceed?",
                    "Warning", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false;
            }

            foreach (StockTakeHolding st in Holdings.Items)
            {
                st.PreFillQty();
            }

            return true ;
        }

        /// <summary>
        /// The window closes without asking only when every row's NewQty is exactly zero; if any
        /// row holds a nonzero count, the user must confirm before losing it.
        /// </summary>
        private void Cancel_Button_Click(object sender, RoutedEventArgs e)
        {
            bool listEmpty = false;
            foreach (StockTakeHolding holding in StockTakeHoldings)
            {
                if (holding.NewQty != 0)
                {
                    listEmpty = true;
                }
            }

            if (listEmpty)
            {
                if (MessageBox.Show("Warning - any unsaved changes will be lost. Continue?", "Warning",
                        MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    Close();
                }
            }
            else
            {
                Close();
            }
        }

        /// <summary>
        /// Builds a table with fixed columns, loads the current grid rows into it and exports it.
        /// The file name ends with the current time and date in HH:mm dd MMM yy form.
        /// </summary>
        private bool Export(Button? arg1, CoreRow[]? arg2)
        {
            CoreTable table = AddColumns();
            table.LoadRows(Holdings.Items);
            ExcelExporter.DoExport<StockTakeHolding>(table, $"Stock Take {DateTime.Now:HH:mm dd MMM yy}");
            return true;
        }

        /// <summary>
        /// Column names follow the same dotted property paths as the grid, so LoadRows can fill
        /// them from StockTakeHolding values. The two quantities are typed double and all other
        /// columns string.
        /// </summary>
        private CoreTable AddColumns()
        {
            return new CoreTable
            {
                Columns =
                {
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Location) + "." + nameof(StockTakeHolding.Location.Code), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Product) + "." + nameof(StockTakeHolding.Product.Code), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Product) + "." + nameof(StockTakeHolding.Product.Name), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Dimensions) + "." + nameof(StockTakeHolding.Dimensions.UnitSize), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Job) + "." + nameof(StockTakeHolding.Job.JobNumber), DataType = typeof(string)}, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Job) + "." + nameof(StockTakeHolding.Job.Name), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.Style) + "." + nameof(StockTakeHolding.Style.Description), DataType = typeof(string) }, 
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.OriginalQty), DataType = typeof(double) },
                    new CoreColumn { ColumnName = nameof(StockTakeHolding.NewQty), DataType = typeof(double) }
                }
            };
        }

        /// <summary>
        /// Order matters here. Confirmation and validation must both pass before anything is saved.
        /// Movements are saved before locations are marked, so a location gets its stocktake stamp
        /// only once its movements have been written.
        /// </summary>
        private void Ok_Button_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("This will generate stock movements for any rows whose quantity has changed. Proceed?", "Information",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }

            if (!ValidateQty())
            {
                return;
            }
            
            CreateMovements();
            MarkLocationsAsStockTaken();

            MessageBox.Show("Success - Stocktake complete");
            Close();
        }

        /// <summary>
        /// Rows repeating a location give one ID after Distinct, and an empty selection skips the
        /// query and save entirely. Only LastStocktake is changed here; the frequency and
        /// next-stocktake columns are loaded alongside it and saved back as loaded.
        /// </summary>
        private void MarkLocationsAsStockTaken()
        {
            var IDs = Rows.Select(r => r.Get<StockLocation, Guid>(c => c.ID, true)).Distinct().ToArray();
            if (IDs.Length == 0)
            {
                return;
            }
            
            var list = new Client<StockLocation>()
                .Query(Filter<StockLocation>.Where(x => x.ID).InList(IDs),
                    Columns.None<StockLocation>().Add(x => x.ID)
                        .Add(x => x.LastStocktake)
                        .Add(x => x.StocktakeFrequency)
                        .Add(x => x.NextStocktake)
                ).Rows.ToObjects<StockLocation>().ToList();

            foreach (StockLocation location in list)
            {
                location.LastStocktake = DateTime.Today;
            }
            
            new Client<StockLocation>().Save(list, "Stocktake completed");
        }

        /// <summary>
        /// A negative NewQty stops validation at the first such row with a message. Counts below
        /// 0.001 are treated as zero and collected into one confirmation covering all rows, because
        /// saving them issues out the stock those rows held.
        /// </summary>
        private bool ValidateQty()
        {
            bool isZero = false;
            foreach (StockTakeHolding holding in StockTakeHoldings)
            {
                if (holding.NewQty < 0)
                {
                    MessageBox.Show("Negative quantities are not allowed!");
                    return false;
                }

                if (holding.NewQty < 0.001)
                {
                    isZero = true;
                }
            }

            if (isZero && MessageBox.Show("One or more rows have been left as Zero. This will create an issuing stock movement of any existing stock for that row. Proceed?",
                    "Warning", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return false; 
            }

            return true;
        }

        /// <summary>
        /// The batch is created and saved first so its ID can be set on every movement built
        /// afterwards; all movements are then saved in one call.
        /// </summary>
        private void CreateMovements()
        {
            var batch = CreateBatch();

            IEnumerable<StockMovement> movements = CompareHoldingsAndCreateMovements(batch.ID);

            new Client<StockMovement>().Save(movements, "Created on Desktop Stocktake");
        }

        /// <summary>
        /// The batch records the employee from App.EmployeeID and is saved immediately, before any
        /// movement refers to it.
        /// </summary>
        private StockMovementBatch CreateBatch()
        {
            StockMovementBatch batch = new StockMovementBatch
            {
                Notes = "Stocktake",
                Employee = { ID = App.EmployeeID },
                Type = StockMovementBatchType.Manual
            };

            new Client<StockMovementBatch>().Save(batch, "Created on Desktop Stocktake");

            return batch;
        }

        /// <summary>
        /// Rows from the same holding share one group, because the split keeps the holding's ID
        /// along with location, product, style, job, unit and size. Each row in a group gets the
        /// group's total NewQty as its movement balance. For a loaded holding, a row's movement
        /// quantity is NewQty minus OriginalQty; otherwise the full NewQty is received.
        /// </summary>
        private IEnumerable<StockMovement> CompareHoldingsAndCreateMovements(Guid batchID)
        {
            List<StockMovement> movements = new();

            // Group duplicates together - possibly includes requisition items
            foreach (IGrouping<(Guid, Guid, Guid, Guid, Guid, Guid, string), StockTakeHolding> group in StockTakeHoldings
                         .GroupBy(h => (h.ID, h.Location.ID, h.Product.ID, h.Style.ID, h.Job.ID, h.Dimensions.Unit.ID,
                             h.Dimensions.UnitSize)))
            {
                // The sum is taken before tiny counts below are set to zero, so those values still
                // count toward the balance.
                double sum = group.Sum(g => g.NewQty);

                foreach (StockTakeHolding holding in group)
                {
                    // Counts strictly between 0 and 0.001 are set to exactly zero, so a near-zero
                    // count issues all the stock held on that row.
                    if (holding.NewQty < 0.001 && holding.NewQty > 0)
                    {
                        holding.NewQty = 0;
                    }

                    // Example: a loaded row counted from 10 down to 7 gives -3, an issue of 3. A
                    // row whose ID matches no loaded holding and has NewQty 5 gives +5, a receipt
                    // of 5.
                    double qty = OriginalHoldings.Find(x => x.ID == holding.ID) != null ? holding.NewQty - holding.OriginalQty : holding.NewQty;

                    // Differences smaller than 0.001 either way are not moves. A row tied to a
                    // requisition item still produces a movement, with zero issued and received,
                    // so its allocation is recorded.
                    bool validMove = qty <= -0.001 || qty >= 0.001;
                    bool reqExists = holding.JobRequisitionItemID != Guid.Empty;
                    if (validMove || reqExists)
                    {
                        StockMovement movement = CreateMovement(holding, qty, batchID, sum);
                        movement.JobRequisitionItem.ID = holding.JobRequisitionItemID;
                        movements.Add(movement);
                    }
                }
            }

            return movements;
        }

        /// <summary>
        /// Splits each loaded row by how its stock was allocated, using every stock movement at the
        /// same locations. Movements match a row when location, product, style, job, unit and unit
        /// size all agree. The matching movements are then grouped by requisition item, and their
        /// units summed. A row with no requisition allocations is kept as it is; otherwise the
        /// original row is replaced by one row per allocation.
        /// </summary>
        private void ExpandHoldingsIntoAllocations()
        {
            // With no holdings there is nothing to match, so the movement query is skipped.
            if (StockTakeHoldings.Count == 0)
            {
                return;
            }

            Guid[] locationIDs = StockTakeHoldings.Select(h => h.Location.ID).Distinct().ToArray();
            List<StockMovement> movements = new Client<StockMovement>()
                .Query(Filter<StockMovement>.Where(x => x.Location.ID).InList(locationIDs),
                    Columns.None<StockMovement>().Add(x => x.Location.ID)
                        .Add(x => x.Product.ID)
                        .Add(x => x.Style.ID)
                        .Add(x => x.Job.ID)
                        .Add(x => x.Dimensions.Unit.ID)
                        .Add(x => x.Dimensions.UnitSize)
                        .Add(x => x.JobRequisitionItem.ID)
                        .Add(x => x.JobRequisitionItem.Requisition.Number)
                        .Add(x => x.JobRequisitionItem.Requisition.Description)
                        .Add(x => x.Units)
                ).Rows.ToObjects<StockMovement>().ToList();


            List<StockTakeHolding> newHoldings = new();

            foreach (StockTakeHolding holding in StockTakeHoldings)
            {
                // Group by Requisition Item
                var reqGroup = movements.Where(m =>
                                            m.Location.ID == holding.Location.ID &&
                                            m.Product.ID == holding.Product.ID &&
                                            m.Style.ID == holding.Style.ID &&
                                            m.Job.ID == holding.Job.ID &&
                                            m.Dimensions.Unit.ID == holding.Dimensions.Unit.ID &&
                                            string.Equals(m.Dimensions.UnitSize, holding.Dimensions.UnitSize)
                                        ).GroupBy(m => (
                                            ReqItemID: m.JobRequisitionItem.ID,
                                            ReqNumber: m.JobRequisitionItem.Requisition.Number,
                                            ReqDesc: m.JobRequisitionItem.Requisition.Description))
                                         .Select(
                                             g => (
                                                 g.Key.ReqItemID,
                                                 Description: g.Key.ReqItemID != Guid.Empty ? $"#{g.Key.ReqNumber}: {g.Key.ReqDesc}" : "Un-requisitioned items",
                                                 Qty: g.Sum(x => x.Units))
                                         ).ToList();

                // Either no movements match, or every matching movement is unrequisitioned, so the
                // holding needs no split.
                if (reqGroup.Count == 0 || reqGroup.All(g => g.ReqItemID == Guid.Empty))
                {
                    // No requisitioned movements, so splitting not needed here!
                    newHoldings.Add(holding);
                }
                else
                {
                    // The unrequisitioned row is derived only when no movement group already
                    // carries an empty requisition item; an existing empty group keeps its summed
                    // units instead. Example: a holding of 10 units with requisition groups of 4
                    // and 3 gains an un-requisitioned row of 10 - 7 = 3, inserted first.
                    if (reqGroup.All(g => g.ReqItemID != Guid.Empty))
                    {
                        // group has no empty rows, so add a row representing the difference in stock required
                        var totalQty = reqGroup.Sum(g => g.Qty);

                        reqGroup.Insert(0, (Guid.Empty, "Un-requisitioned items", holding.OriginalQty - totalQty));
                    }

                    // Create a stock holding row for each allocation group.
                    foreach (var group in reqGroup)
                    {
                        // Each split row keeps the source holding's ID, so OriginalHoldings
                        // lookups and grouping in CompareHoldingsAndCreateMovements still treat
                        // the rows as one holding. Both quantities start at the allocation's
                        // units.
                        var newHolding = new StockTakeHolding
                        {
                            ID = holding.ID,
                            OriginalQty = group.Qty,
                            NewQty = group.Qty,
                            JobRequisitionItemID = group.ReqItemID,
                            RequisitionDescription = group.Description
                        };

                        newHolding.Product.ID = holding.Product.ID;
                        newHolding.Product.Code = holding.Product.Code;
                        newHolding.Product.Name = holding.Product.Name;
                        newHolding.Style.ID = holding.Style.ID;
                        newHolding.Style.Code = holding.Style.Code;
                        newHolding.Style.Description = holding.Style.Description;
                        newHolding.Location.ID = holding.Location.ID;
                        newHolding.Location.Code = holding.Location.Code;
                        newHolding.Location.Description = holding.Location.Description;
                        newHolding.Job.ID = holding.Job.ID;
                        newHolding.Job.JobNumber = holding.Job.JobNumber;
                        newHolding.Dimensions.CopyFrom(holding.Dimensions);

                        newHoldings.Add(newHolding);
                    }
                }
            }

            // The list is cleared and refilled in place rather than replaced, keeping the same
            // list object that Setup later gives to the grid.
            StockTakeHoldings.Clear();
            StockTakeHoldings.AddRange(newHoldings);
        }

        /// <summary>
        /// Builds the common movement fields first, then sets issued or received from the signed
        /// quantity and writes the notes.
        /// </summary>
        private StockMovement CreateMovement(StockTakeHolding holding, double qty, Guid batchID, double balance)
        {
            return DetermineMovementType(CreateBaseMovement(holding, batchID, balance),
                qty, holding.OriginalQty, holding.NewQty);
        }

        /// <summary>
        /// Issued and Received start at zero so that DetermineMovementType only has to set the side
        /// matching the sign of the quantity. Every movement is typed as a stocktake and dated now.
        /// </summary>
        private StockMovement CreateBaseMovement(StockTakeHolding holding, Guid batchID, double balance)
        {
            StockMovement movement = new StockMovement();
            movement.Batch.ID       = batchID;
            movement.Issued         = 0;
            movement.Received       = 0;
            movement.Product.ID     = holding.Product.ID;
            movement.Job.ID         = holding.Job.ID;
            movement.Style.ID       = holding.Style.ID;
            movement.Employee.ID    = App.EmployeeID;
            movement.Notes          = holding.Notes;
            // Assigning the return value is harmless, since CopyDimensions fills and returns the
            // same movement object it was given.
            movement                = CopyDimensions(movement, holding);
            movement.Date           = DateTime.Now;
            movement.Location.ID    = holding.Location.ID;
            movement.IsRemnant      = false;
            movement.Type           = StockMovementType.StockTake;
            movement.Balance        = balance;

            return movement;
        }

        /// <summary>
        /// Copies the unit flags, format and formula along with the measured values, so the
        /// movement's dimensions are described the same way as the counted row's.
        /// </summary>
        private static StockMovement CopyDimensions(StockMovement movement, StockTakeHolding holding)
        {
            movement.Dimensions.Unit.ID         = holding.Dimensions.Unit.ID;
            movement.Dimensions.Unit.HasQuantity = holding.Dimensions.Unit.HasQuantity;
            movement.Dimensions.Unit.HasLength   = holding.Dimensions.Unit.HasLength;
            movement.Dimensions.Unit.HasHeight   = holding.Dimensions.Unit.HasHeight;
            movement.Dimensions.Unit.HasWeight   = holding.Dimensions.Unit.HasWeight;
            movement.Dimensions.Unit.HasWidth    = holding.Dimensions.Unit.HasWidth;
            movement.Dimensions.Quantity        = holding.Dimensions.Quantity;
            movement.Dimensions.Length          = holding.Dimensions.Length;
            movement.Dimensions.Height          = holding.Dimensions.Height;
            movement.Dimensions.Weight          = holding.Dimensions.Weight;
            movement.Dimensions.Width           = holding.Dimensions.Width;
            movement.Dimensions.Unit.Format     = holding.Dimensions.Unit.Format;
            movement.Dimensions.Unit.Formula    = holding.Dimensions.Unit.Formula;
            return movement;
        }

        /// <summary>
        /// A negative quantity becomes Issued as a positive amount, and a positive one becomes
        /// Received. Example: old 10, new 7 gives qty -3, Issued 3, and the note "Stock adjusted
        /// from 10 to 7", appended after any existing notes with ". ". When both stay zero, as for
        /// a requisition row with no change, the notes are replaced by a fixed correction text.
        /// </summary>
        private static StockMovement DetermineMovementType(StockMovement movement, double qty, double oldQty,
            double newQty)
        {
            if (qty < 0)
            {
                movement.Issued = -qty;
            }

            if (qty > 0)
            {
                movement.Received = qty;
            }

            if (movement.Issued != 0 || movement.Received != 0)
            {
                var statement = $"Stock adjusted from {oldQty:0.##} to {newQty:0.##}";
                movement.Notes = string.IsNullOrWhiteSpace(movement.Notes) 
                    ? statement 
                    : movement.Notes + ". " + statement;
            }
            else
            {
                movement.Notes = $"Correct Qty during Stocktake";
            }

            return movement;
        }
    }
}
