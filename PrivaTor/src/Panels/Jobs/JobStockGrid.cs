/*
 * Shows the stock holdings that belong to one job, and lets the user issue, release or write off
 * that stock and request or carry out stocktakes on its packs. Setting Master sets which buttons
 * are enabled. Reload then adds MasterDetailFilter, so only that job's holdings load, and refills
 * _stocktakeStatus, which the left-hand image and tooltip column read. Each stock action queries
 * the holding's StockMovement rows, works out net units per requisition item and, when
 * StockRelease asks for it, a unit-weighted average cost. It then builds new movements, often as
 * issue/receive pairs, saves them through Client.Save and refreshes the grid. Single-row actions
 * get their quantities from StockHoldingRelocationWindow. Bulk actions take the full net quantity
 * after a yes/no confirmation.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System.ComponentModel;
using ObmeLor.Wpf.Editors;
using System.Threading;
using PRS.Shared;
using Selnoto.Classes;
using System.Windows.Documents;
using System.Windows;
using System.Linq.Expressions;
using System.Windows.Media;
using System.Windows.Controls;
using PrivaTor.Panels.Products;
using PrivaTor.Panels.Products.Locations;
using System.Data;
using ObmeLor.Scripting;
using ObmeLor.Core;

namespace PrivaTor.Panels.Jobs;

public class JobStockGrid : DynamicDataGrid<StockHolding>, IMasterDetailControl<Job, StockHolding>, IBasePanel
{
    /// <summary>
    /// Backing field for Master. The setter does more than store it: it also re-evaluates every
    /// toolbar button.
    /// </summary>
    Job? _master;
    public Job? Master
    {
        get { return _master; }
        set
        {
            _master = value;
            // `value?.JobStatus.Active == false` is false both when no job is set (null is not
            // equal to false) and when the job is active. So the stock buttons are enabled only
            // for a set job whose status has Active false, and only if the matching security token
            // is granted. The two stocktake buttons skip the security check. SelectItems later
            // narrows them further by how many rows are selected.
            _issueStockBulk.IsEnabled = (value?.JobStatus.Active == false && Security.IsAllowed<CanUseIssueButton>());
            _releaseStockBulk.IsEnabled = (value?.JobStatus.Active == false && Security.IsAllowed<CanUseReleaseButton>());
            _writeOffStockBulk.IsEnabled = (value?.JobStatus.Active == false && Security.IsAllowed<CanUseWriteOffButton>());
            _requestStocktake.IsEnabled = (value?.JobStatus.Active == false);
            _doStocktake.IsEnabled = (value?.JobStatus.Active == false);
        }
    }
    
    /// <summary>
    /// Chooses the unit cost written onto new movements. With AveragePrice, the methods use the
    /// unit-weighted average of the holding's existing movements. With any other value, the cost
    /// stays 0 on issues, releases and write-off issues.
    /// </summary>
    public StockReleaseWriteDownMethod StockRelease { get; set; }

    /// <summary>
    /// Icons for the stocktake status column. The header icon and the "not yet due" icon are the
    /// same image.
    /// </summary>
    ImageSource _stocktakeheader = Lucide.schedule_enabled;
    ImageSource _stocktakedisabled = Lucide.schedule_disabled;
    ImageSource _stocktakeinprogress = Lucide.bell;
    ImageSource _stocktakenotyetdue = Lucide.schedule_enabled;
    ImageSource _stocktakeoverdue = Lucide.schedule_overdue;

    /// <summary>
    /// Keyed by stock location ID. It holds the location's Stocktake.ID (non-empty while a
    /// stocktake is running) and its NextStocktake date. LoadStocktakeStatus replaces the whole
    /// dictionary on every reload, and StockTakeStatusImage and StockTakeStatusToolTip only read
    /// it.
    /// </summary>
    Dictionary<Guid, (Guid BatchID, DateTime NextStocktake)> _stocktakeStatus = new Dictionary<Guid, (Guid BatchID, DateTime NextStocktake)>();

    public JobStockGrid()
    {
        // The buttons are created first in the constructor, so the fields exist before the Master
        // setter or SelectItems set their IsEnabled.
        _requestStocktake = AddButton("Request Stocktake", Lucide.package_plus, RequestStocktake);
        _doStocktake = AddButton("Do Stocktake", Lucide.package_search, DoStocktake);
        _issueStockBulk = AddButton("Issue Stock", Lucide.check_circle, IssueStockBulk);
        _releaseStockBulk = AddButton("Release Stock", Lucide.archive, ReleaseStockBulk);
        _writeOffStockBulk = AddButton("Write Off Stock", Lucide.badge_check, WriteOffStockBulk);

        // These ID and dimension columns are hidden from view. Location.ID is still read from rows
        // by the stocktake code and by LoadStocktakeStatus.
        HiddenColumns.Add(h => h.Location.ID);
        HiddenColumns.Add(h => h.Product.ID);
        HiddenColumns.Add(h => h.Style.ID);
        HiddenColumns.Add(h => h.Dimensions.Unit.ID);
        HiddenColumns.Add(h => h.Dimensions.Height);
        HiddenColumns.Add(h => h.Dimensions.Length);
        HiddenColumns.Add(h => h.Dimensions.Width);
        HiddenColumns.Add(h => h.Dimensions.Quantity);
        HiddenColumns.Add(h => h.Dimensions.Weight);
        HiddenColumns.Add(h => h.Job.ID);
    }

    /// <summary>
    /// Adds two action columns after the base grid has set itself up: a status icon on the left and
    /// a per-row action menu on the right.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        // Stocktake status column on the left
        ActionColumns.Add(new DynamicImageColumn(StockTakeStatusImage)
        {
            ToolTip = StockTakeStatusToolTip,
            Position = DynamicActionColumnPosition.Left,
        });
        
        // The menu is rebuilt for each row through BuildMenu.
        ActionColumns.Add(new DynamicMenuColumn(BuildMenu)
        {
            Position = DynamicActionColumnPosition.Right
        });
    }
    
    /// <summary>
    /// Builds the per-row action menu. A null row (the header) gets no items. Each item is enabled
    /// by the same rule as its bulk button: the job is set, its Active flag is false, and the
    /// security token is granted. The handlers run on the grid's current SelectedRows, not on the
    /// clicked row, and the single-row actions then use only the first selected row.
    /// </summary>
    private void BuildMenu(DynamicMenuColumn column, CoreRow? row)
    {
        if (row == null)
            return;
        bool active = (Master?.JobStatus.Active == false);
        column.AddItem("Issue Stock", Lucide.check_circle, _ => RunAction(IssueStock), null, active && Security.IsAllowed<CanUseIssueButton>());
        column.AddItem("Release Stock", Lucide.archive, _ => RunAction(ReleaseStock), null, active && Security.IsAllowed<CanUseReleaseButton>());
        column.AddItem("Write Off Stock", Lucide.badge, _ => RunAction(WriteOffStock), null, active && Security.IsAllowed<CanUseWriteOffButton>());
    }
    
    /// <summary>
    /// Calls the action with the grid as sender and the current selection. The grid refreshes only
    /// when the action reports true; a cancelled or empty action returns false and leaves the grid
    /// as it is.
    /// </summary>
    private void RunAction(Func<object, CoreRow[], bool> action)
    {
        if (action(this, SelectedRows))
        {
            Refresh(false, true);
        }
    }
    
    /// <summary>
    /// Toolbar buttons, assigned in the constructor and re-enabled by the Master setter and
    /// SelectItems.
    /// </summary>
    private Button _issueStockBulk;
    private Button _requestStocktake;
    private Button _doStocktake;
    private Button _releaseStockBulk;
    private Button _writeOffStockBulk;
    
    /// <summary>
    /// Runs after every selection change. The stocktake buttons depend on the selection count:
    /// Request needs at least one selected row, and Do needs exactly one. The stock buttons depend
    /// only on the job and security.
    /// </summary>
    protected override void SelectItems(CoreRow[]? rows)
    {
        base.SelectItems(rows);
    
        _issueStockBulk.IsEnabled = (Master?.JobStatus.Active == false && Security.IsAllowed<CanUseIssueButton>());
        // `?.Any() == true` treats a null SelectedRows as no selection.
        _requestStocktake.IsEnabled = Master?.JobStatus.Active == false && SelectedRows?.Any() == true;
        _doStocktake.IsEnabled = Master?.JobStatus.Active == false && SelectedRows?.Length == 1;
        _releaseStockBulk.IsEnabled = (Master?.JobStatus.Active == false && Security.IsAllowed<CanUseReleaseButton>());
        _writeOffStockBulk.IsEnabled = (Master?.JobStatus.Active == false && Security.IsAllowed<CanUseWriteOffButton>());
    }

    /// <summary>
    /// Opens the stocktake window for the pack of exactly one selected holding. It reads the row's
    /// Location.ID, reloads that StockLocation with ID, Code and Description, and passes the raw
    /// rows to StockTakeWindow. It returns true whatever the dialog result is.
    /// </summary>
    private bool DoStocktake(object sender, CoreRow[] rows)
    {
        if (rows == null || rows.Length != 1)
        {
            MessageWindow.ShowMessage("Please select exactly one pack to stocktake.", "Selection required");
            return false;
        }
        var locationId = rows[0].Get<StockHolding, Guid>(x => x.Location.ID);
        // An empty location ID means the holding is not in any pack, so there is nothing to
        // stocktake.
        if (locationId == Guid.Empty)
        {
            MessageWindow.ShowMessage("The selected holding has no associated pack.", "No pack");
            return false;
        }
        var client = new Client<StockLocation>();
        var locations = client.Query(Filter<StockLocation>.Where(x => x.ID).IsEqualTo(locationId),
            Columns.None<StockLocation>().Add(x => x.ID).Add(x => x.Code).Add(x => x.Description)).Rows.ToArray();
        // The location may no longer exist, in which case the query returns no rows.
        if (locations.Length == 0)
        {
            MessageWindow.ShowMessage("Could not load the selected pack.", "Error");
            return false;
        }
        var window = new PrivaTor.StockTakeWindow(locations);
        window.ShowDialog();
        return true;
    }

    /// <summary>
    /// Marks the packs of the selected holdings as due for stocktake. Example: three holdings in
    /// two packs give two distinct location IDs, the prompt asks about "2 pack(s)", and both
    /// locations get NextStocktake set to the current time. After the next reload,
    /// StockTakeStatusImage shows them as overdue, because the date's midnight is not later than
    /// now.
    /// </summary>
    private bool RequestStocktake(object sender, CoreRow[] rows)
    {
        // With no selection, the method returns without a message, unlike the other actions.
        if (rows == null || rows.Length == 0)
            return false;

        var locationIds = rows
            .Select(r => r.Get<StockHolding, Guid>(x => x.Location.ID))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        // Holdings with no pack are dropped above. If none of the selected holdings has a pack,
        // nothing is asked or saved.
        if (locationIds.Length == 0)
            return false;

        bool confirm = MessageWindow.ShowYesNo(
            $"Request a stocktake for {locationIds.Length} pack(s)?",
            "Confirm Stocktake Request");
        if (!confirm)
            return false;

        var client = new Client<StockLocation>();
        // Only ID and NextStocktake are loaded, so these are the only fields set on the objects
        // that are saved back.
        var locations = client.Query(Filter<StockLocation>.Where(x => x.ID).InList(locationIds),
            Columns.None<StockLocation>().Add(x => x.ID).Add(x => x.NextStocktake)).ToObjects<StockLocation>().ToArray();
        foreach (var location in locations)
            location.NextStocktake = DateTime.Now;
        Client.Save(locations, "Stocktake requested from Job Stock grid");
        MessageWindow.ShowMessage($"Stocktake requested for {locations.Length} pack(s). They will show as due in the Stock Location panel.", "Success");
        return true;
    }
    
    /// <summary>
    /// Issues the whole net quantity of every selected holding to the current job, with one
    /// Shrinkage movement per requisition item that still holds stock, including the unallocated
    /// group.
    /// </summary>
    private bool IssueStockBulk(object sender, CoreRow[]? rows)
    {
        if (rows == null || rows.Length == 0)
        {
            MessageWindow.ShowMessage("Please select at least one holding to issue.", "Selection required");
            return false;
        }

        var confirm = MessageWindow.ShowYesNo(
            $"Issue all {rows.Length} selected holding(s) to Job {Master?.JobNumber}?\n\n" +
            $"This issues the entire quantity of each holding — both requisitioned and unallocated stock.",
            "Confirm Bulk Issue");

        if (!confirm)
            return false;

        // A single Issue batch is saved before the loop, and every movement built below references
        // batch.ID.
        var batch = new StockMovementBatch
        {
            Type = StockMovementBatchType.Issue,
            Notes = $"Issue in Stock holding to Job {Master?.JobNumber}",
            Employee = { ID = App.EmployeeID }
        };
        new Client<StockMovementBatch>().Save(batch, "Issue in Stock holding");

        var movementClient = new Client<StockMovement>();
        var saveItems = new List<StockMovement>();

        foreach (var sourceRow in rows)
        {
            var holding = sourceRow.ToObject<StockHolding>();
            // Reads all movements of the holding (via StockHolding.GetFilter) with only Units,
            // Cost and requisition item ID. These are the inputs for the net quantities and costs
            // below.
            var allMovements = movementClient.Query(
                StockHolding.GetFilter(holding),
                Columns.None<StockMovement>()
                    .Add(m => m.Units)
                    .Add(m => m.Cost)
                    .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>();

            // Groups by requisition item, where Guid.Empty is unallocated stock. Net units are the
            // sum of Units, and the average cost is Σ(Units×Cost)/net. Example: +10 at 5, +10 at 7
            // and −5 at 6 give net 15 and (50+70−30)/15 = 6. Groups whose net is not effectively
            // above zero are dropped.
            var reqGroups = allMovements
                .GroupBy(m => m.JobRequisitionItem.ID)
                .Select(g =>
                {
                    var netUnits = g.Sum(x => x.Units);
                    // A zero or negative net would make the division meaningless, so the cost
                    // falls back to 0.
                    var avgCost = netUnits > 0 ? g.Sum(x => x.Units * x.Cost) / netUnits : 0;
                    return (JobRequisitionItemID: g.Key, Units: netUnits, AvgCost: avgCost);
                })
                .Where(x => x.Units.IsEffectivelyGreaterThan(0));

            foreach (var req in reqGroups)
            {
                var issue = holding.CreateMovement();
                issue.Type = StockMovementType.Shrinkage;
                issue.JobRequisitionItem.ID = req.JobRequisitionItemID;
                // With no Master, the movement carries an empty job ID.
                issue.Job.ID = Master?.ID ?? Guid.Empty;
                issue.Issued = req.Units;
                issue.Employee.ID = App.EmployeeID;
                // Each requisition group gets its own average cost here. ReleaseStock and the
                // other actions instead use one average over the whole holding.
                issue.Cost = StockRelease == StockReleaseWriteDownMethod.AveragePrice ? req.AvgCost : 0;
                issue.Notes = $"Issue in Stock holding to Job {Master?.JobNumber}";
                issue.Batch.ID = batch.ID;
                saveItems.Add(issue);
            }
        }

        // No group had positive net units, so there is nothing to save.
        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to issue — the selected holdings have no available stock.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Issue in Stock holding consumed by {Master?.JobNumber}");
        Refresh(false, true);
        // The count is of movements, not holdings. Example: two holdings, one with a requisitioned
        // group and an unallocated group and one with only unallocated stock, give "3 movement(s)
        // across 2 holding(s)".
        MessageWindow.ShowMessage($"Issue in Stock holding Issued {saveItems.Count} movement(s) across {rows.Length} holding(s).", "Success");
        return true;
    }
    
    /// <summary>
    /// Issues chosen quantities from the first selected holding. The user picks amounts per
    /// requisition item in StockHoldingRelocationWindow, and each positive amount becomes one
    /// Shrinkage movement for the job.
    /// </summary>
    private bool IssueStock(object sender, CoreRow[] rows)
    {
        var stockHolding = rows.First().ToObject<StockHolding>();

        var allMovements = new Client<StockMovement>().Query(
            StockHolding.GetFilter(stockHolding),
            Columns.None<StockMovement>()
                .Add(m => m.Units)
                .Add(m => m.Cost)
                .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>().ToList();

        // Gives the average cost per requisition item, using the same formula as IssueStockBulk.
        // Example: +4 at 10 and +6 at 15 give (40+90)/10 = 13.
        var avgCostByReq = allMovements
            .GroupBy(m => m.JobRequisitionItem.ID)
            .ToDictionary(g => g.Key, g =>
            {
                var netUnits = g.Sum(x => x.Units);
                return netUnits > 0 ? g.Sum(x => x.Units * x.Cost) / netUnits : 0;
            });

        // Sets Available on the in-memory holding to the unallocated net units before the holding
        // is passed to the window.
        stockHolding.Available = allMovements
            .Where(m => m.JobRequisitionItem.ID == Guid.Empty)
            .Sum(m => m.Units);

        var reqItems = stockHolding.LoadRequisitionItems(true).AsArray();
        // In Issue mode the target job is fixed to Master and cannot be edited.
        var form = new StockHoldingRelocationWindow(stockHolding, reqItems, StockHoldingRelocationWindow.RelocationMode.Issue)
        {
            OriginalJob = new Job { ID = Master?.ID ?? Guid.Empty, JobNumber = Master?.JobNumber ?? "" },
            IsJobEditable = false
        };
        // Everything is preselected before the dialog opens. Any result other than OK (true)
        // aborts without saving.
        form.SelectAll();
        if (form.ShowDialog() != true)
            return false;

        // The quantities are keyed by requisition item ID. Items that are missing or have a
        // quantity of 0 or less are skipped below.
        var quantities = form.GetQuantities();
        var batch = new StockMovementBatch
        {
            Type = StockMovementBatchType.Issue,
            Notes = $"Issue in Stock holding to Job {Master?.JobNumber}",
            Employee = { ID = App.EmployeeID }
        };
        new Client<StockMovementBatch>().Save(batch, "Issue in Stock holding");

        var saveItems = new List<StockMovement>();
        foreach (var reqItem in reqItems)
        {
            if (!quantities.TryGetValue(reqItem.ID, out var qty) || qty <= 0)
                continue;
            var movement = stockHolding.CreateMovement();
            movement.Type = StockMovementType.Shrinkage;
            movement.JobRequisitionItem.ID = reqItem.ID;
            movement.Job.ID = Master?.ID ?? Guid.Empty;
            movement.Issued = qty;
            movement.Employee.ID = App.EmployeeID;
            // A requisition item with no movements in this holding has no entry in the dictionary,
            // so its cost defaults to 0.
            movement.Cost = StockRelease == StockReleaseWriteDownMethod.AveragePrice
                ? avgCostByReq.GetValueOrDefault(reqItem.ID, 0)
                : 0;
            movement.Notes = $"Issue in Stock holding to Job {Master?.JobNumber}";
            movement.Batch.ID = batch.ID;
            saveItems.Add(movement);
        }

        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to issue — all quantities are zero.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Issue in Stock holding Consumed by {Master?.JobNumber}");
        Refresh(false, true);
        return true;
    }
    
    /// <summary>
    /// Moves chosen quantities from the first selected holding back to free stock. Each positive
    /// amount becomes a linked pair: an issue off the job/requisition item, and a receipt with
    /// empty job and requisition item at the same cost and date.
    /// </summary>
    private bool ReleaseStock(object sender, CoreRow[] rows)
    {
        var stockHolding = rows.First().ToObject<StockHolding>();

        var movements = new Client<StockMovement>().Query(
            StockHolding.GetFilter(stockHolding),
            Columns.None<StockMovement>()
                .Add(m => m.Units)
                .Add(m => m.Cost)
                .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>().ToList();

        // The release cost is one unit-weighted average over every movement of the holding,
        // whatever its requisition item. Example: +5 at 8 and +5 at 12 give 10.
        var releaseCost = 0.0;
        if (StockRelease == StockReleaseWriteDownMethod.AveragePrice)
        {
            var netUnits = movements.Sum(m => m.Units);
            if (netUnits > 0)
                releaseCost = movements.Sum(m => m.Units * m.Cost) / netUnits;
        }

        stockHolding.Available = movements.Where(m => m.JobRequisitionItem.ID == Guid.Empty).Sum(m => m.Units);

        var reqItems = stockHolding.LoadRequisitionItems(true).ToList();
        // With no requisition items, the window would have no lines to release, so the method
        // stops here.
        if (reqItems.Count == 0)
        {
            MessageWindow.ShowMessage("This holding has nothing to release.", "Nothing to release");
            return false;
        }

        var form = new StockHoldingRelocationWindow(stockHolding, reqItems, StockHoldingRelocationWindow.RelocationMode.ReleaseAllocations);
        form.SelectAll();
        if (form.ShowDialog() != true)
            return false;

        var quantities = form.GetQuantities();
        // The release movements are grouped in a Return batch, which is saved before they are
        // built.
        var batch = new StockMovementBatch
        {
            Type = StockMovementBatchType.Return,
            Notes = $"Release in stockholding from Job {Master.JobNumber}",
            Employee = { ID = App.EmployeeID }
        };
        new Client<StockMovementBatch>().Save(batch, "Release in stockholding");

        var saveItems = new List<StockMovement>();
        foreach (var item in reqItems)
        {
            if (!quantities.TryGetValue(item.ID, out var qty) || qty <= 0)
                continue;
            // An item with an empty ID stands for unrequisitioned stock, so its note names only
            // the job. Other notes name the requisition and its job.
            var notes = item.ID == Guid.Empty
                ? $"Release in stockholding unrequisitioned stock from Job {Master.JobNumber}"
                : $"Release in stockholding from Job Requisition {item.Requisition.Number}: {item.Requisition.Description} for Job {item.Job.JobNumber}";
            // The issue half of the pair takes the quantity off the job/requisition allocation.
            var releaseMovement = stockHolding.CreateMovement();
            releaseMovement.JobRequisitionItem.ID = item.ID;
            releaseMovement.Cost = releaseCost;
            releaseMovement.Job.ID = Master.ID;
            releaseMovement.Issued = qty;
            releaseMovement.Date = DateTime.Now;
            releaseMovement.Employee.ID = App.EmployeeID;
            releaseMovement.Notes = notes;
            releaseMovement.Batch.ID = batch.ID;

            // The receipt half puts the same quantity back as free stock: no job and no
            // requisition item.
            var stockistMovement = stockHolding.CreateMovement();
            stockistMovement.JobRequisitionItem.ID = Guid.Empty;
            stockistMovement.Cost = releaseCost;
            stockistMovement.Job.ID = Guid.Empty;
            stockistMovement.Received = qty;
            // It reuses the issue's timestamp, so both halves of the transfer carry the same date.
            stockistMovement.Date = releaseMovement.Date;
            stockistMovement.Employee.ID = App.EmployeeID;
            stockistMovement.Notes = notes;
            stockistMovement.Batch.ID = batch.ID;

            // Ties the two halves together as one transfer before both are saved.
            StockMovement.LinkTransfers(releaseMovement, stockistMovement);

            saveItems.Add(releaseMovement);
            saveItems.Add(stockistMovement);
        }

        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to release — all quantities are zero.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Release in stockholding from {Master.JobNumber}");
        Refresh(false, true);
        return saveItems.Count > 0;
    }

    /// <summary>
    /// Like ReleaseStock, but a write-off. The issue leg carries the holding's average cost and is
    /// typed Shrinkage, and the receipt leg into free stock carries cost 0 and is typed
    /// Subscription. These movements get no batch and are not linked as transfers.
    /// </summary>
    private bool WriteOffStock(object sender, CoreRow[] rows)
    {
        var stockHolding = rows.First().ToObject<StockHolding>();

        var movements = new Client<StockMovement>().Query(
            StockHolding.GetFilter(stockHolding),
            Columns.None<StockMovement>()
                .Add(m => m.Units)
                .Add(m => m.Cost)
                .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>().ToList();

        var releaseCost = 0.0;
        if (StockRelease == StockReleaseWriteDownMethod.AveragePrice)
        {
            var netUnits = movements.Sum(m => m.Units);
            if (netUnits > 0)
                releaseCost = movements.Sum(m => m.Units * m.Cost) / netUnits;
        }

        stockHolding.Available = movements.Where(m => m.JobRequisitionItem.ID == Guid.Empty).Sum(m => m.Units);

        var reqItems = stockHolding.LoadRequisitionItems(true).ToList();
        if (reqItems.Count == 0)
        {
            MessageWindow.ShowMessage("This holding has nothing to write off.", "Nothing to write off");
            return false;
        }

        // It uses the same window mode as release. Only the notes, costs and types set below
        // differ.
        var form = new StockHoldingRelocationWindow(stockHolding, reqItems, StockHoldingRelocationWindow.RelocationMode.ReleaseAllocations);
        form.SelectAll();
        if (form.ShowDialog() != true)
            return false;

        var quantities = form.GetQuantities();

        var saveItems = new List<StockMovement>();
        foreach (var item in reqItems)
        {
            if (!quantities.TryGetValue(item.ID, out var qty) || qty <= 0)
                continue;
            var notes = item.ID == Guid.Empty
                ? $"Written off in stockholding unrequisitioned stock from Job {Master.JobNumber}"
                : $"Written off in stockholding from Job Requisition {item.Requisition.Number}: {item.Requisition.Description} for Job {item.Job.JobNumber}";
            var issue = stockHolding.CreateMovement();
            issue.JobRequisitionItem.ID = item.ID;
            issue.Cost = releaseCost;
            issue.Job.ID = Master.ID;
            issue.Issued = qty;
            issue.Date = DateTime.Now;
            issue.Employee.ID = App.EmployeeID;
            issue.Notes = notes;

            var receiveMovement = stockHolding.CreateMovement();
            receiveMovement.JobRequisitionItem.ID = Guid.Empty;
            receiveMovement.Cost = 0;
            receiveMovement.Job.ID = Guid.Empty;
            receiveMovement.Received = qty;
            receiveMovement.Date = issue.Date;
            receiveMovement.Employee.ID = App.EmployeeID;
            receiveMovement.Notes = notes;

            // The types are set after both movements are built; they mark the pair as shrinkage
            // out and subscription in.
            issue.Type = StockMovementType.Shrinkage;
            receiveMovement.Type = StockMovementType.Subscription;

            saveItems.Add(issue);
            saveItems.Add(receiveMovement);
        }

        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to write off — all quantities are zero.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Written off in stockholding : {Master.JobNumber}");
        Refresh(false, true);
        return true;
    }

    /// <summary>
    /// Releases every allocation on each selected holding back to free stock without asking for
    /// quantities. Per holding, it makes one linked issue/receipt pair for each loaded requisition
    /// item with positive net units, plus one pair for the unallocated net units. Example: item A
    /// net 4, item B net 0 and unallocated net 3 give two pairs (four movements), and the message
    /// reports "Released 2 allocation(s)".
    /// </summary>
    private bool ReleaseStockBulk(object sender, CoreRow[]? rows)
    {
        if (rows == null || rows.Length == 0)
        {
            MessageWindow.ShowMessage("Please select at least one holding to release.", "Selection required");
            return false;
        }

        var confirm = MessageWindow.ShowYesNo(
            $"Release all stock on {rows.Length} selected holding(s) back to free stock?\n\n" +
            $"ISSUE = actual price, RECEIVED = actual price.",
            "Confirm Bulk Release");

        if (!confirm)
            return false;

        var batch = new StockMovementBatch
        {
            Type = StockMovementBatchType.Return,
            Notes = $"Release in stockholding from Job {Master?.JobNumber}",
            Employee = { ID = App.EmployeeID }
        };
        // One Return batch covers every selected holding.
        new Client<StockMovementBatch>().Save(batch, "Release in stockholding");

        var movementClient = new Client<StockMovement>();
        var saveItems = new List<StockMovement>();

        foreach (var sourceRow in rows)
        {
            var holding = sourceRow.ToObject<StockHolding>();
            // Guid.Empty items are excluded here because the unallocated stock is handled once,
            // after the loop.
            var reqItems = holding.LoadRequisitionItems(true)
                .Where(x => x.ID != Guid.Empty).ToList();

            var allMovements = movementClient.Query(
                StockHolding.GetFilter(holding),
                Columns.None<StockMovement>()
                    .Add(m => m.Units)
                    .Add(m => m.Cost)
                    .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>().ToList();

            // Net units per requisition item ID. The Guid.Empty key holds the unallocated total.
            var reqUnits = allMovements
                .GroupBy(m => m.JobRequisitionItem.ID)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Units));

            var releaseCost = 0.0;
            if (StockRelease == StockReleaseWriteDownMethod.AveragePrice)
            {
                var netUnits = allMovements.Sum(m => m.Units);
                if (netUnits > 0)
                    releaseCost = allMovements.Sum(m => m.Units * m.Cost) / netUnits;
            }

            foreach (var item in reqItems)
            {
                // Only requisition items returned by LoadRequisitionItems are released. A movement
                // group whose ID is not among them is left as it is.
                var qty = reqUnits.GetValueOrDefault(item.ID, 0);
                if (qty.IsEffectivelyGreaterThan(0))
                {
                    var release = holding.CreateMovement();
                    release.JobRequisitionItem.ID = item.ID;
                    release.Cost = releaseCost;
                    release.Job.ID = Master?.ID ?? Guid.Empty;
                    release.Issued = qty;
                    release.Date = DateTime.Now;
                    release.Employee.ID = App.EmployeeID;
                    release.Notes = $"Release in stockholding Job Requisition {item.Requisition.Number}: {item.Requisition.Description} for Job {item.Job.JobNumber}";
                    release.Batch.ID = batch.ID;

                    var received = holding.CreateMovement();
                    received.JobRequisitionItem.ID = Guid.Empty;
                    received.Cost = releaseCost;
                    received.Job.ID = Guid.Empty;
                    received.Received = qty;
                    received.Date = release.Date;
                    received.Employee.ID = App.EmployeeID;
                    received.Notes = release.Notes;
                    received.Batch.ID = batch.ID;

                    StockMovement.LinkTransfers(release, received);

                    saveItems.Add(release);
                    saveItems.Add(received);
                }
            }

            // The unallocated units are also issued off the job and received back as free stock,
            // in a separate pair.
            var unrequisitioned = reqUnits.GetValueOrDefault(Guid.Empty, 0);
            if (unrequisitioned.IsEffectivelyGreaterThan(0))
            {
                var release = holding.CreateMovement();
                release.JobRequisitionItem.ID = Guid.Empty;
                release.Cost = releaseCost;
                release.Job.ID = Master?.ID ?? Guid.Empty;
                release.Issued = unrequisitioned;
                release.Date = DateTime.Now;
                release.Employee.ID = App.EmployeeID;
                release.Notes = $"Release in stockholding unrequisitioned stock from Job {Master?.JobNumber}";
                release.Batch.ID = batch.ID;

                var received = holding.CreateMovement();
                received.JobRequisitionItem.ID = Guid.Empty;
                received.Cost = releaseCost;
                received.Job.ID = Guid.Empty;
                received.Received = unrequisitioned;
                received.Date = release.Date;
                received.Employee.ID = App.EmployeeID;
                received.Notes = release.Notes;
                received.Batch.ID = batch.ID;

                StockMovement.LinkTransfers(release, received);

                saveItems.Add(release);
                saveItems.Add(received);
            }
        }

        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to release — the selected holdings have no stock to release.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Release in stockholding from {Master?.JobNumber}");
        Refresh(false, true);
        // Each allocation produces exactly two movements, so halving the count gives the number of
        // allocations.
        MessageWindow.ShowMessage($"Released {saveItems.Count / 2} allocation(s) across {rows.Length} holding(s).", "Done");
        return true;
    }

    /// <summary>
    /// Writes off every allocation on each selected holding. It follows ReleaseStockBulk per
    /// holding and per requisition item, but the issue leg is Shrinkage at the holding's average
    /// cost and the receipt leg is Subscription at cost 0. No batch is created and no transfers are
    /// linked.
    /// </summary>
    private bool WriteOffStockBulk(object sender, CoreRow[]? rows)
    {
        if (rows == null || rows.Length == 0)
        {
            MessageWindow.ShowMessage("Please select at least one holding to write off.", "Selection required");
            return false;
        }

        var confirm = MessageWindow.ShowYesNo(
            $"Write off all stock on {rows.Length} selected holding(s)?\n\n" +
            $"ISSUE = actual price, RECEIVED = $0.00.",
            "Confirm Bulk Write Off");

        if (!confirm)
            return false;

        var client = new Client<StockMovement>();
        var saveItems = new List<StockMovement>();

        foreach (var sourceRow in rows)
        {
            var holding = sourceRow.ToObject<StockHolding>();
            var reqItems = holding.LoadRequisitionItems(true)
                .Where(x => x.ID != Guid.Empty).ToList();

            var allMovements = client.Query(
                StockHolding.GetFilter(holding),
                Columns.None<StockMovement>()
                    .Add(m => m.Units)
                    .Add(m => m.Cost)
                    .Add(m => m.JobRequisitionItem.ID)).ToObjects<StockMovement>().ToList();

            var reqUnits = allMovements
                .GroupBy(m => m.JobRequisitionItem.ID)
                .ToDictionary(g => g.Key, g => g.Sum(x => x.Units));

            // The same holding-wide average as the release paths, applied only to the issue leg.
            var releaseCost = 0.0;
            if (StockRelease == StockReleaseWriteDownMethod.AveragePrice)
            {
                var netUnits = allMovements.Sum(m => m.Units);
                if (netUnits > 0)
                    releaseCost = allMovements.Sum(m => m.Units * m.Cost) / netUnits;
            }

            foreach (var item in reqItems)
            {
                var qty = reqUnits.GetValueOrDefault(item.ID, 0);
                if (qty.IsEffectivelyGreaterThan(0))
                {
                    var issue = holding.CreateMovement();
                    issue.JobRequisitionItem.ID = item.ID;
                    issue.Cost = releaseCost;
                    issue.Job.ID = Master?.ID ?? Guid.Empty;
                    issue.Issued = qty;
                    issue.Date = DateTime.Now;
                    issue.Employee.ID = App.EmployeeID;
                    issue.Notes = $"Written off in stockholding Job Requisition {item.Requisition.Number}: {item.Requisition.Description} for Job {item.Job.JobNumber}";

                    var received = holding.CreateMovement();
                    received.JobRequisitionItem.ID = Guid.Empty;
                    received.Cost = 0;
                    received.Job.ID = Guid.Empty;
                    received.Received = qty;
                    received.Date = issue.Date;
                    received.Employee.ID = App.EmployeeID;
                    received.Notes = issue.Notes;

                    issue.Type = StockMovementType.Shrinkage;
                    received.Type = StockMovementType.Subscription;

                    saveItems.Add(issue);
                    saveItems.Add(received);
                }
            }

            // The unallocated net units are written off as a separate pair after the requisition
            // items.
            var unrequisitioned = reqUnits.GetValueOrDefault(Guid.Empty, 0);
            if (unrequisitioned.IsEffectivelyGreaterThan(0))
            {
                var issue = holding.CreateMovement();
                issue.JobRequisitionItem.ID = Guid.Empty;
                issue.Cost = releaseCost;
                issue.Job.ID = Master?.ID ?? Guid.Empty;
                issue.Issued = unrequisitioned;
                issue.Date = DateTime.Now;
                issue.Employee.ID = App.EmployeeID;
                issue.Notes = $"Written off in stockholding unrequisitioned stock from Job {Master?.JobNumber}";

                var received = holding.CreateMovement();
                received.JobRequisitionItem.ID = Guid.Empty;
                received.Cost = 0;
                received.Job.ID = Guid.Empty;
                received.Received = unrequisitioned;
                received.Date = issue.Date;
                received.Employee.ID = App.EmployeeID;
                received.Notes = issue.Notes;

                issue.Type = StockMovementType.Shrinkage;
                received.Type = StockMovementType.Subscription;

                saveItems.Add(issue);
                saveItems.Add(received);
            }
        }

        if (saveItems.Count == 0)
        {
            MessageWindow.ShowMessage("Nothing to write off — the selected holdings have no stock to write off.", "No changes");
            return false;
        }

        Client.Save(saveItems, $"Written off in stockholding from {Master?.JobNumber}");
        Refresh(false, true);
        // There are two movements per allocation, as in ReleaseStockBulk.
        MessageWindow.ShowMessage($"Wrote off {saveItems.Count / 2} allocation(s) across {rows.Length} holding(s).", "Done");
        return true;
    }

    /// <summary>
    /// With a job whose ID is not empty, it keeps only that job's holdings. With no job or an empty
    /// ID, it returns a None filter, so the grid loads no rows.
    /// </summary>
    public Filter<StockHolding> MasterDetailFilter
    {
        get { return (Master?.ID ?? Guid.Empty) != Guid.Empty ? Filter<StockHolding>.Where(x => x.Job.ID).IsEqualTo(Master.ID) : new Filter<StockHolding>().None(); }
    }

    /// <summary>
    /// Clears whatever the base set, then turns on only row filtering, hidden database filters, the
    /// record count, column selection, export and multi-select.
    /// </summary>
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        options.Clear();
        options.FilterRows = true;
        options.HideDatabaseFilters = true;
        options.RecordCount = true;
        options.SelectColumns = true;
        options.ExportData = true;
        options.MultiSelect = true;
    }

    /// <summary>
    /// Every reload is restricted to the current job. The callback is wrapped so that
    /// _stocktakeStatus is refilled before the caller gets the table, which means the status column
    /// renders with fresh data. On an error or a null table, the old status is kept.
    /// </summary>
    protected override void Reload(Filters<StockHolding> criteria, Columns<StockHolding> columns, ref SortOrder<StockHolding>? sort, CancellationToken token, Action<CoreTable, Exception?> action)
    {
        criteria.Add(MasterDetailFilter);
        base.Reload(criteria, columns, ref sort, token, (table, exception) =>
        {
            if (exception == null && table != null)
                LoadStocktakeStatus(table);
            action(table, exception);
        });
    }
    
    /// <summary>
    /// Loads the stocktake state for the distinct, non-empty locations in the loaded rows, using
    /// one query on ID, Stocktake.ID and NextStocktake. With no locations, the dictionary is reset
    /// to empty, so no stale entries remain.
    /// </summary>
    private void LoadStocktakeStatus(CoreTable table)
    {
        var locationIds = table.Rows
            .Select(r => r.Get<StockHolding, Guid>(x => x.Location.ID))
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        if (locationIds.Length == 0)
        {
            _stocktakeStatus = new Dictionary<Guid, (Guid, DateTime)>();
            return;
        }
        var locations = new Client<StockLocation>().Query(
            Filter<StockLocation>.Where(x => x.ID).InList(locationIds),
            Columns.None<StockLocation>()
                .Add(x => x.ID)
                .Add(x => x.Stocktake.ID)
                .Add(x => x.NextStocktake)).ToObjects<StockLocation>();
        // The location IDs were de-duplicated before the query, and each entry maps a location to
        // its running stocktake and its next due date.
        _stocktakeStatus = locations.ToDictionary(
            l => l.ID,
            l => (l.Stocktake.ID, l.NextStocktake));
    }

    /// <summary>
    /// The checks run in order of priority. The header row gets a general description. A location
    /// missing from the dictionary is unscheduled. A running stocktake beats a due date. A
    /// NextStocktake that is not empty shows as "due on", for example "05 Mar 25".
    /// </summary>
    private FrameworkElement StockTakeStatusToolTip(DynamicActionColumn column, CoreRow? row)
    {
        if (row == null)
            return column.TextToolTip("Indicates the Stocktake status of this location");

        var locationId = row.Get<StockHolding, Guid>(x => x.Location.ID);
        if (!_stocktakeStatus.TryGetValue(locationId, out var info))
            return column.TextToolTip("No Stocktake scheduled");

        if (info.BatchID != Guid.Empty)
            return column.TextToolTip("Stocktake in progress");
        if (!info.NextStocktake.IsEmpty())
            return column.TextToolTip($"Stocktake due on {info.NextStocktake:dd MMM yy}");
        return column.TextToolTip("No Stocktake scheduled");
    }

    /// <summary>
    /// Uses the same priority as the tooltip. A due date compares its midnight against the current
    /// time, so a stocktake due today already shows the overdue icon, and one due tomorrow shows
    /// "not yet due".
    /// </summary>
    private ImageSource StockTakeStatusImage(CoreRow? row)
    {
        if (row == null)
            return _stocktakeheader;

        var locationId = row.Get<StockHolding, Guid>(x => x.Location.ID);
        if (!_stocktakeStatus.TryGetValue(locationId, out var info))
            return _stocktakedisabled;

        if (info.BatchID != Guid.Empty)
            return _stocktakeinprogress;
        if (!info.NextStocktake.IsEmpty())
            return info.NextStocktake.Date > DateTime.Now ? _stocktakenotyetdue : _stocktakeoverdue;
        return _stocktakedisabled;
    }

    /// <summary>
    /// The first load calls Refresh with arguments (true, false), while the parameterless Refresh
    /// and the actions use (false, true).
    /// </summary>
    public void Setup()
    {
        Refresh(true, false);
    }

    public void Shutdown(CancelEventArgs? cancel)
    {
    }

    /// <summary>
    /// Lets the panel host refresh the grid with the same arguments the actions use.
    /// </summary>
    public void Refresh()
    {
        Refresh(false, true);
    }

    public string SectionName => "Stock Holdings";

    /// <summary>
    /// Builds the data model from the job's holdings. When Master is null, it falls back to
    /// CoreUtils.FullGuid rather than Guid.Empty.
    /// </summary>
    public DataModel DataModel(Selection selection)
    {
        return new AutoDataModel<StockHolding>(Filter<StockHolding>.Where(x => x.Job.ID).IsEqualTo(Master?.ID ?? CoreUtils.FullGuid));
    }

    public event DataModelUpdateEvent? OnUpdateDataModel;

    public bool IsReady { get; set; }

    public void CreateToolbarButtons(IPanelHost host)
    {
    }

    /// <summary>
    /// Returns a new, empty dictionary on every call.
    /// </summary>
    public Dictionary<string, object[]> Selected()
    {
        return new Dictionary<string, object[]>();
    }

    public void Heartbeat(TimeSpan time)
    {
    }
}
