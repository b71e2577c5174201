/*
 * A WPF dialog that re-sources a single picking list item from one of several tab pages: stock
 * allocations, stock holdings, product instances, bill-of-materials lines, job requisition lines,
 * or a plain field editor. The constructor picks which pages are visible and which one opens
 * first. UpdateState loads each page's data the first time that page is selected, then calls
 * CheckCanSave. CheckCanSave, like DoSave, dispatches on the selected tab, so only the visible
 * page's state is checked or saved. The sourcing saves edit Item in place as the first line, add
 * new lines for further sources or any unfilled quantity, save them all through Client, and place
 * them in Result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor.Panels.PickingLists;

public partial class PickingListItemEditor : INotifyPropertyChanged
{
    /// <summary>
    /// Each save path sets this to the lines it saved, with Item first wherever Item is saved. It
    /// stays null after Cancel, and also when a save method returns early without saving.
    /// </summary>
    public PickingListItem[] Result { get; private set; }

    /// <summary>
    /// The line under edit. Saves change it in place. On Cancel it goes to CancelChanges, and
    /// RequiredQuantity writes straight into its Quantity.
    /// </summary>
    private readonly PickingListItem Item;
    /// <summary>
    /// These flags, one per page, are set after the page's first load, so switching back to a page
    /// keeps the user's edits and avoids another query.
    /// </summary>
    private bool _loadedAllocations;
    private bool _loadedStockHoldings;
    private bool _loadedProductInstances;
    private bool _loadedBOMItems;
    private bool _loadedJobRequisitionItems;
    private bool _loadedCustom;

    /// <summary>
    /// When true, the Allocations and Holdings pages may show. When false, the Instances, BOM and
    /// Requisition pages show instead. This flag also sets which Custom columns are editable and
    /// whether the holding page shows its requisition rows.
    /// </summary>
    private bool _allowActual;
    
    private bool _canSave = false;
    /// <summary>
    /// Raises PropertyChanged so the XAML can bind to it. It is set only by the constructor and
    /// CheckCanSave.
    /// </summary>
    public bool CanSave
    {
        get => _canSave;
        private set
        {
            _canSave = value;
            OnPropertyChanged(nameof(CanSave));
        }
    }
    
    public PickingListItemEditor(Func<List<Product>> products, PickingListItem pickingListItem, bool allowActual)
    {
        _allowActual = allowActual;
        Item = pickingListItem;
        InitializeComponent();
        
        StockHoldingProducts.ProductsFunction = products;
        ProductInstancesProducts.ProductsFunction = products;
        BOMItems.Item = pickingListItem;
        JobRequisitionItemsGrid.Item = pickingListItem;
        
        // Allocations needs a known product because LoadAllocations filters stock movements by
        // Item.Product.ID. Holdings is offered only while the item has no source requisition.
        AllocationsPage.Visibility = _allowActual && pickingListItem.Product.ID != Guid.Empty
            ? Visibility.Visible
            : Visibility.Collapsed;
        HoldingsPage.Visibility = _allowActual && pickingListItem.SourceJRI.ID == Guid.Empty
            ? Visibility.Visible
            : Visibility.Collapsed;
        InstancesPage.Visibility = _allowActual ? Visibility.Collapsed : Visibility.Visible;
        BOMPage.Visibility = _allowActual ? Visibility.Collapsed : Visibility.Visible;
        RequisitionPage.Visibility = _allowActual ? Visibility.Collapsed : Visibility.Visible;
        
        // An item whose EditType is not Source opens on Custom. For a Source item with
        // allowActual, a set product opens Allocations and otherwise Holdings. Without
        // allowActual, no requisition opens BOM and a requisition opens Requisition. For example,
        // a Source item with allowActual and an empty product ID opens on Holdings.
        TabControl.SelectedItem = (pickingListItem.EditType == PickingListItemEditType.Source)
            ? (_allowActual
                ? (pickingListItem.Product.ID != Guid.Empty)
                    ? AllocationsPage
                    : HoldingsPage
                : (pickingListItem.JobRequisitionItem.ID == Guid.Empty)
                    ? BOMPage
                    : RequisitionPage)
            : CustomPage;
        
        // Called directly so the first page's data is loaded and CanSave is computed from it,
        // without depending on a selection event.
        CanSave = false;
        UpdateState();
    }

    /// <summary>
    /// Runs the load for the selected page only on its first visit, then re-evaluates CanSave. Any
    /// other tab leaves the flags alone and only rechecks.
    /// </summary>
    private void UpdateState()
    {
        if (TabControl.SelectedTab == AllocationsPage)
        {
            if (!_loadedAllocations)
            {
                LoadAllocations();
                _loadedAllocations = true;
            }
        }
        else if (TabControl.SelectedTab == HoldingsPage)
        {
            if (!_loadedStockHoldings)
            {
                LoadStockHoldings();
                _loadedStockHoldings = true;
            }
        }
        else if (TabControl.SelectedTab == BOMPage)
        {
            if (!_loadedBOMItems)
            {
                LoadBOMItems();
                _loadedBOMItems = true;
            }
        }
        else if (TabControl.SelectedTab == RequisitionPage)
        {
            if (!_loadedJobRequisitionItems)
            {
                LoadJobRequisitionItems();
                _loadedJobRequisitionItems = true;
            }
        }
        else if (TabControl.SelectedTab == InstancesPage)
        {
            if (!_loadedProductInstances)
            {
                LoadProductInstances();
                _loadedProductInstances = true;
            }
        }
        else if (TabControl.SelectedTab == CustomPage)
        {
            if (!_loadedCustom)
            {
                LoadCustom();
                _loadedCustom = true;
            }
        }
        CheckCanSave();
    }

    /// <summary>
    /// The Custom page can always save. A selected tab that matches none of the branches leaves
    /// CanSave at its last value.
    /// </summary>
    private void CheckCanSave()
    {
        if (TabControl.SelectedTab == AllocationsPage)
        {
            CanSave = CanSaveAllocations();
        }
        else if (TabControl.SelectedTab == HoldingsPage)
        {
            CanSave = CanSaveStockHoldings();
        }
        else if (TabControl.SelectedTab == BOMPage)
        {
            CanSave = CanSaveBOMItems();
        }
        else if (TabControl.SelectedTab == RequisitionPage)
        {
            CanSave = CanSaveJobRequisitionItems();
        }
        else if (TabControl.SelectedTab == InstancesPage)
        {
            CanSave = CanSaveProductInstances();
        }
        else if (TabControl.SelectedTab == CustomPage)
        {
            CanSave = true;
        }
    }

    /// <summary>
    /// Only the selected page's save runs. Edits made on other pages are discarded, except changes
    /// that went straight into Item.
    /// </summary>
    private void DoSave()
    {
        if (TabControl.SelectedTab == AllocationsPage)
        {
            SaveAllocations();
        }
        else if (TabControl.SelectedTab == HoldingsPage)
        {
            SaveStockHoldings();
        }
        else if (TabControl.SelectedTab == BOMPage)
        {
            SaveBOMItems();
        }
        else if (TabControl.SelectedTab == RequisitionPage)
        {
            SaveJobRequisitionItems();
        }
        else if (TabControl.SelectedTab == InstancesPage)
        {
            SaveProductInstances();
        }
        else if (TabControl.SelectedTab == CustomPage)
        {
            SaveCustom();
        }
    }

    #region Footer

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult becomes true even when the save method returned early, so Result may still
        // be null at this point.
        DoSave();
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Undoes in-place edits to Item, such as a RequiredQuantity change made through the
        // holding or instance page.
        Item.CancelChanges();
        DialogResult = false;
        Close();
    }

    #endregion

    #region Tab Pages

    private void TabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles up from grids and lists inside the
        // pages. Only events raised by the tab control itself count as a tab change.
        if (e.OriginalSource == sender)
            UpdateState();
    }

    #endregion

    #region Allocations Page

    /// <summary>
    /// Turns each group of movements, keyed by (location ID, job ID), into a synthetic StockHolding
    /// whose Units is the group's net movement. For example, movements of +10 and -4 at one
    /// location for one job give 6 units, while +5 and -5 net to zero and are skipped. The
    /// description text replaces the location code so the grid shows it as the label. The average
    /// value comes from the matching (location, job) tuple, or 0 if there is none.
    /// </summary>
    private IEnumerable<StockSelectionItem> CreateStockSelectionItems(IEnumerable<IGrouping<Tuple<Guid, Guid>, StockMovement>> groups, Tuple<Guid, Guid, double>[] values, Func<StockMovement, string> description)
    {
        List<StockSelectionItem> result = new List<StockSelectionItem>();
        
        foreach (var _group in groups)
        {
            double total = _group.Sum(x => x.Units);
            if (CoreUtils.IsEffectivelyEqual(total, 0, CoreUtils.TOLERANCE)) continue;

            StockHolding holding = new StockHolding()
            {
                Location = { ID = _group.Key.Item1 },
                Job = { ID = _group.Key.Item2 },
            };
            
            holding.Location.Synchronise(_group.FirstOrDefault()?.Location ?? new StockLocationLink());
            
            holding.Product.ID = Item.Product.ID;
            holding.Product.Synchronise(Item.Product);
            
            holding.Style.ID = Item.Style.ID;
            holding.Style.Synchronise(Item.Style);
            
            holding.Dimensions.CopyFrom(Item.Dimensions);

            holding.Location.Code = description(_group.FirstOrDefault() ?? new StockMovement());
            holding.Job.CopyFrom(_group.FirstOrDefault()?.Job ?? new JobLink());

            holding.Units = total;
            // Reads the average from the StockHolding query results. If no holding matches this
            // location and job, the cost is 0.
            holding.AverageValue = values.FirstOrDefault(x => x.Item1 == _group.Key.Item1 && x.Item2 == _group.Key.Item2)?.Item3 ?? 0;
            
            JobRequisitionItem jri = new JobRequisitionItem();
            // The group key ignores the requisition, so movements for different requisitions at
            // one location and job share a single item carrying the first movement's requisition
            // ID.
            jri.ID = _group.FirstOrDefault()?.JobRequisitionItem.ID ?? Guid.Empty;
            
            result.Add(new StockSelectionItem()
            {
                Holding = holding,
                MaxValue = Item.Quantity,
                JRI = jri
            });
        }
        
        return result;
    }

    /// <summary>
    /// Fetches movements and holdings in one MultiQuery round trip. Movements must match the item's
    /// product, style and dimensions. They must also be reserved to the item's requisition, be
    /// unreserved stock of the picking list's job, or be general stock with no job and no
    /// requisition. Holdings supply the average value per (location, job).
    /// </summary>
    private void LoadAllocations()
    {
        MultiQuery query = new MultiQuery();
        
        query.Add<StockMovement>(
            Filter<StockMovement>
                .Where(x => x.Product.ID).IsEqualTo(Item.Product.ID)
                .And(x => x.Style.ID).IsEqualTo(Item.Style.ID)
                .And(x => x.Dimensions).DimensionEquals(Item.Dimensions)
                .And(Filter<StockMovement>
                    .Where(x => x.JobRequisitionItem.ID).IsEqualTo(Item.JobRequisitionItem.ID)
                    .Or(Filter<StockMovement>
                        .Where(x => x.Job.ID).IsEqualTo(Item.PickingList.Job.ID)
                        .And(x => x.JobRequisitionItem.ID).IsEqualTo(Guid.Empty))
                    .Or(Filter<StockMovement>
                        .Where(x => x.Job.ID).IsEqualTo(Guid.Empty)
                        .And(x => x.JobRequisitionItem.ID).IsEqualTo(Guid.Empty))),
            Columns.None<StockMovement>()
                .Add(x => x.Location.ID)
                .Add(x => x.Location.Code)
                .Add(x => x.Location.Description)
                .Add(x => x.Job.ID)
                .Add(x => x.Job.JobNumber)
                .Add(x => x.Job.Name)
                .Add(x => x.JobRequisitionItem.ID)
                .Add(x => x.JobRequisitionItem.Requisition.Number)
                .Add(x => x.JobRequisitionItem.Requisition.Description)
                .Add(x => x.Units));

        query.Add<StockHolding>(
            Filter<StockHolding>
                .Where(x => x.Product.ID).IsEqualTo(Item.Product.ID)
                .And(x => x.Style.ID).IsEqualTo(Item.Style.ID)
                .And(x => x.Dimensions).DimensionEquals(Item.Dimensions),
            Columns.None<StockHolding>()
                .Add(x => x.Location.ID)
                .Add(x => x.Job.ID)
                .Add(x => x.AverageValue)
            );
        
        query.Query();

        // Flattens each holding to (location ID, job ID, average value) for the lookup in
        // CreateStockSelectionItems.
        var values = query.Get<StockHolding>().ToTuples<StockHolding, Guid, Guid, double>(
            x => x.Location.ID,
            x => x.Job.ID,
            x => x.AverageValue).ToArray();

        var movements = query.Get<StockMovement>().ToArray<StockMovement>();
        
        List<StockSelectionItem> items = new List<StockSelectionItem>();

        // The requisition check matters because, with an empty requisition ID, the query's first
        // clause matches every unreserved movement. Without it, general and job stock would also
        // show up here under a requisition label.
        var group1 = movements
            .Where(x => Item.JobRequisitionItem.ID != Guid.Empty && x.JobRequisitionItem.ID == Item.JobRequisitionItem.ID)
            .GroupBy(x => new Tuple<Guid, Guid>(x.Location.ID, x.Job.ID));
        
        // Items are added in priority order: requisition stock first, then the job's unallocated
        // stock, then general stock.
        items.AddRange(CreateStockSelectionItems(group1, values, m => $"{m.Job.JobNumber}:{m.JobRequisitionItem.Requisition.Number} {m.JobRequisitionItem.Requisition.Description}"));

        var group2 = movements
            .Where(x => x.Job.ID != Guid.Empty
                        && x.Job.ID == Item.PickingList.Job.ID
                        && x.JobRequisitionItem.ID == Guid.Empty)
            .GroupBy(x => new Tuple<Guid, Guid>(x.Location.ID, x.Job.ID));
        
        items.AddRange(CreateStockSelectionItems(group2, values, m => $"{m.Job.JobNumber} (Unallocated Stock)"));

        var group3 = movements
            .Where(x => x.Job.ID == Guid.Empty
                        && x.JobRequisitionItem.ID == Guid.Empty)
            .GroupBy(x => new Tuple<Guid, Guid>(x.Location.ID, x.Job.ID));
        
        items.AddRange(CreateStockSelectionItems(group3, values, m => $"General Stock"));
        
        Allocations.Items = items;
        // The refresh raises OnAfterRefresh, which sets each row's maximum.
        Allocations.Refresh(true, true);
    }

    private void Allocations_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
    {
        UpdateMaximums();
    }

    /// <summary>
    /// Each row may issue the item's quantity minus what the other rows already issue. For example,
    /// with Quantity 10 and rows issuing 3 and 4, the first row's maximum is 10 + 3 - 7 = 6 and the
    /// second's is 10 + 4 - 7 = 7. The maximum does not look at the holding's Units.
    /// </summary>
    private void UpdateMaximums()
    {
        foreach (StockSelectionItem item in Allocations.Items)
        {
            item.MaxValue = Item.Quantity + item.Issued - Allocations.Items.Sum(x => x.Issued);
        }
    }
    
    /// <summary>
    /// Any change in the allocation control re-spreads the maxima and rechecks whether the total
    /// issued allows saving.
    /// </summary>
    private void Allocations_OnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        UpdateMaximums();
        CheckCanSave();
    }

    /// <summary>
    /// Saving needs a total issued above zero, within the shared tolerance.
    /// </summary>
    private bool CanSaveAllocations()
    {
        return CoreUtils.IsEffectivelyGreaterThan(Allocations.Items.Sum(x => x.Issued), 0, CoreUtils.TOLERANCE);
    }

    /// <summary>
    /// Builds a new unsaved line whose fields are read from Item at call time. Inside
    /// SaveAllocations, after the first pass Item already holds the first source's location, job,
    /// cost and quantity, so the copy starts from those values and the loop overwrites them. The ID
    /// and ActualQuantity are not copied.
    /// </summary>
    private PickingListItem CopyPickingListItem()
    {
        PickingListItem result = new PickingListItem()
        {
            Done = Item.Done
        };
        result.Image.CopyFrom(Item.Image);
        result.PickingList.ID = Item.PickingList.ID;
        result.SourceJRI.ID = Item.SourceJRI.ID;
        result.Product.CopyFrom(Item.Product);
        result.Style.CopyFrom(Item.Style);
        result.Location.CopyFrom(Item.Location);
        result.JobRequisitionItem.ID = Item.JobRequisitionItem.ID;
        result.Dimensions.CopyFrom(Item.Dimensions, true);
        result.Job.CopyFrom(Item.Job);
        result.Description = Item.Description;
        result.Quantity = Item.Quantity;
        result.Cost = Item.Cost;
        result.EditType = PickingListItemEditType.Source;
        return result;
    }
    
    private void SaveAllocations()
    {
        // The quantity and requisition are read before the loop, because the loop overwrites
        // Item.Quantity with the first source's issue and may give Item that source's requisition.
        double remaining = Item.Quantity;
        Guid requisition = Item.JobRequisitionItem.ID;
        
        List<PickingListItem> items = new List<PickingListItem>();
        
        // Rows left at zero issue, within tolerance, produce no line.
        foreach (StockSelectionItem allocation in Allocations.Items.Where(x => !CoreUtils.IsEffectivelyEqual(x.Issued, 0, CoreUtils.TOLERANCE)))
        {
            // The first chosen source reuses the edited line itself, so its ID is kept. Every
            // later source becomes a new line that copies the original's fields and requisition.
            PickingListItem item = (items.Count == 0) ? Item : CopyPickingListItem();
            item.JobRequisitionItem.ID = requisition;
            
            item.Location.CopyFrom(allocation.Holding.Location);
            item.Cost = allocation.Holding.AverageValue;
            item.SourceJRI.CopyFrom(allocation.JRI);
            item.Job.CopyFrom(allocation.Holding.Job);
            
            // A line with no requisition that takes stock reserved to a requisition of the picking
            // list's own job adopts that requisition.
            if (item.JobRequisitionItem.ID == Guid.Empty && item.PickingList.Job.ID == allocation.Holding.Job.ID && allocation.JRI.ID != Guid.Empty)
            {
                item.JobRequisitionItem.ID = allocation.JRI.ID;
            }
            
            item.Quantity = allocation.Issued;
            item.ActualQuantity = allocation.Issued;
            item.Cost = allocation.Holding.AverageValue;
            item.Done = true;
            // For example, with Quantity 10 and issues of 4 and 3, Item becomes a done line of 4,
            // a copy becomes a done line of 3, and remaining is 3.
            remaining -= allocation.Issued;
            items.Add(item);
        }

        // Any quantity left unissued becomes an open line with no location, job or source, so the
        // full requested amount is still on the list.
        if (!CoreUtils.IsEffectivelyEqual(remaining, 0, CoreUtils.TOLERANCE))
        {
            PickingListItem item = CopyPickingListItem();
            item.Location.CopyFrom(new StockLocationLink());
            item.SourceJRI.CopyFrom(new JobRequisitionItemLink());
            item.Job.CopyFrom(new JobLink());
            item.JobRequisitionItem.ID = requisition;
            item.Quantity = remaining;
            item.Done = false;
            items.Add(item);
        }
        
        // All lines, including the edited Item, are saved in a single call.
        Client.Save(items, "Updated from PickingListItemEditor(Allocations)");
        
        Result = items.ToArray();
    }

    #endregion
    
    #region Stock Holding Page
    
    /// <summary>
    /// Loads the product list and hides chosen StockHolding columns, including lookup columns for
    /// product, style, location and job, plus AverageValue and Available. Holdings are then
    /// refreshed without reloading data, since no product has been chosen yet.
    /// </summary>
    private void LoadStockHoldings()
    {
        StockHoldingProducts.Refresh(true, true);
        foreach (var column in StockHolding.Columns)
        {
            StockHoldings.HiddenColumns.Add(column);
        }

        foreach (
            var column in Columns.None<StockHolding>()
                .AddSubColumns(x => x.Product,
                    LookupFactory.DefineLookupColumns<PickingListItem, Product, ProductLink>(x => x.Product)
                        .CastIntersection<ProductLink>())
                .AddSubColumns(x => x.Style,
                    LookupFactory.DefineLookupColumns<PickingListItem, ProductStyle, ProductStyleLink>(x => x.Style)
                        .CastIntersection<ProductStyleLink>())
                .AddSubColumns(x => x.Location,
                    LookupFactory
                        .DefineLookupColumns<PickingListItem, StockLocation, StockLocationLink>(x => x.Location)
                        .CastIntersection<StockLocationLink>())
                .AddSubColumns(x => x.Job, LookupFactory.DefineLookupColumns<PickingListItem, Job, JobLink>(x => x.Job)
                    .CastIntersection<JobLink>())
                .Add(x => x.AverageValue))
        {
            StockHoldings.HiddenColumns.Add(column);
        }

        StockHoldings.HiddenColumns.Add(x => x.Available);
        
        StockHoldings.Refresh(true, false);
        
        if (Item.Product.ID != Guid.Empty)
        {
            // Pre-selecting the item's product is deferred through Dispatcher.BeginInvoke, so it
            // runs after work already queued on the UI thread rather than inside this load.
            Dispatcher.BeginInvoke(() =>
            {
                bool can(CoreRow x)
                {
                    // Matches rows by their product ID column against the edited item's product.
                    return x.Get<Product, Guid>(x => x.ID, true) == Item.Product.ID;
                }
                
                StockHoldingProducts.SelectedRows = StockHoldingProducts.Data.Rows.Where(can).ToArray();
                if (StockHoldingProducts.SelectedRows.Any())
                    StockHoldingProducts.ScrollIntoView(StockHoldingProducts.SelectedRows[0]);
            });
        }
    }
    
    /// <summary>
    /// The first selected product becomes the holding grid's filter, and null when nothing is
    /// selected. The holding grid then reloads its data.
    /// </summary>
    private void StockHoldingProducts_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        StockHoldings.Product = e.Rows != null && e.Rows.Length > 0 ? e.Rows[0].ToObject<Product>() : null;
        StockHoldings.Refresh(false, true);
        
        CheckCanSave();
    }
    
    /// <summary>
    /// After every holding refresh the first row is selected, which also rebuilds the requisition
    /// rows. An empty result selects nothing, so StockHolding keeps its previous value.
    /// </summary>
    private void StockHoldings_OnAfterRefresh(object sender, AfterRefreshEventArgs args)
    {
        var row = StockHoldings.Data.Rows.FirstOrDefault();
        if (row != null)
        {
            StockHoldings.SelectedRows = new CoreRow[] { row };
            SelectHolding(new CoreRow[]{ row });
        }
    }

    private void StockHoldings_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        SelectHolding(e.Rows);
    }

    /// <summary>
    /// The holding currently chosen, or null. It drives JRIItems, the layout in SelectHolding and
    /// the Holdings save.
    /// </summary>
    private StockHolding StockHolding;
    /// <summary>
    /// One row per requisition quantity in the chosen holding. The user sets Taken on each row.
    /// </summary>
    private List<PickingListItemStockHoldingItem> _jriItems;
    /// <summary>
    /// Sum of Taken over JRIItems, kept current by Recalculate.
    /// </summary>
    private double _totalTaken;

    #region Bindings
    public List<PickingListItemStockHoldingItem> JRIItems
    {
        get => _jriItems;
        set
        {
            _jriItems = value;
            OnPropertyChanged(nameof(JRIItems));
        }
    }

    /// <summary>
    /// Observing is switched off while the rows are rebuilt, and switching it back on runs a single
    /// Recalculate. Each row starts with Taken 0 and shows "General Stock" when its ID is empty.
    /// Each row's PropertyChanged recalculates the total, so the +/- buttons update TotalTaken and
    /// CanSave.
    /// </summary>
    private void RefreshJobRequisitionItems()
    {
        SetObserving(false);
        if (StockHolding == null)
        {
            JRIItems = new List<PickingListItemStockHoldingItem>();
        }
        else
        {
            var Records = StockHolding.LoadRequisitionItems(true);
            
            JRIItems = Records
                .Select(x => new PickingListItemStockHoldingItem()
                {
                    Quantity = x.Qty,
                    Taken = 0,
                    ID = x.ID,
                    Text = (x.ID == Guid.Empty)
                        ? "General Stock"
                        : $"{x.Job.JobNumber}:{x.Requisition.Number} {x.Requisition.Description} ({x.Qty})",
                }).ToList();

            foreach (var item in JRIItems)
            {
                item.PropertyChanged += (o, e) => Recalculate();
            }
        }
        SetObserving(true);
    }

    private bool _observing = false;

    /// <summary>
    /// Acts only when the flag actually changes. Turning it on recalculates straight away to pick
    /// up rows added while it was off.
    /// </summary>
    public void SetObserving(bool observing)
    {
        if (_observing != observing)
        {
            _observing = observing;
            if (_observing)
            {
                Recalculate();
            }
        }
    }

    private void Recalculate()
    {
        // While observing is off, edits to row Taken values leave TotalTaken unchanged.
        if (!_observing) return;
        TotalTaken = JRIItems.Sum(x => x.Taken);
    }


    public double TotalTaken
    {
        get => _totalTaken;
        set
        {
            _totalTaken = value;
            OnPropertyChanged(nameof(TotalTaken));
            // Every total change rechecks saving, since CanSaveStockHoldings depends on it.
            CheckCanSave();
        }
    }
    /// <summary>
    /// Reads and writes Item.Quantity directly, so this edit reaches the saved line without going
    /// through a save method.
    /// </summary>
    public double RequiredQuantity
    {
        get => Item.Quantity;
        set
        {
            Item.Quantity = value;
            CheckCanSave();
            OnPropertyChanged(nameof(RequiredQuantity));
        }
    }

    #endregion

    private void None_Click(object sender, RoutedEventArgs e)
    {
        // Each button's Tag carries the row it acts on. A button without such a Tag does nothing.
        if (sender is FrameworkElement { Tag: PickingListItemStockHoldingItem item })
        {
            item.Taken = 0;
        }
    }

    private void Minus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PickingListItemStockHoldingItem item })
        {
            // Steps down by one and stops at zero.
            item.Taken = Math.Max(0, item.Taken - 1);
        }
    }

    private void Plus_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PickingListItemStockHoldingItem item })
        {
            // Steps up by one and stops at the row's available quantity.
            item.Taken = Math.Min(item.Taken + 1, item.Quantity);
        }
    }

    private void All_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: PickingListItemStockHoldingItem item })
        {
            // Takes what is still needed after the other rows, limited to between 0 and this row's
            // quantity. For example, with Required 10 and Total 6, of which this row holds 2, the
            // other rows take 4. The row needs 6 but has only 5, so it takes 5.
            item.Taken = Math.Min(Math.Max(RequiredQuantity - (TotalTaken - item.Taken), 0), item.Quantity);
        }
    }

    private void SelectHolding(CoreRow[] rows)
    {
        StockHolding = rows is { Length: > 0 } ? rows.First().ToObject<StockHolding>() : null;
        RefreshJobRequisitionItems();
        // The requisition list and the total row show only when actual quantities are allowed and
        // a holding is chosen. The required editor then moves from column 6 to column 4.
        JRIRow.Height = _allowActual && StockHolding != null ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        TotalRow.Height = _allowActual && StockHolding != null ? new GridLength(40) : new GridLength(0);
        RequiredEditor.SetValue(Grid.ColumnProperty, _allowActual && StockHolding != null ? 4 : 6);
        CheckCanSave();
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Saving needs a chosen holding and some quantity taken from it.
    /// </summary>
    private bool CanSaveStockHoldings()
    {
        return StockHolding != null && TotalTaken > 0;
    }
    
    private void SaveStockHoldings()
    {
        // Both guards return before Result is set or anything is saved.
        if (StockHolding == null) return;

        var records = JRIItems.Where(x => x.Taken > 0).ToArray();
        
        if (records.Length == 0) return;
        
        // Item takes on the holding's product, style, location, dimensions, job and cost. The
        // extra lines created below copy these values from Item.
        Item.Product.CopyFrom(StockHolding.Product);
        Item.Style.CopyFrom(StockHolding.Style);
        Item.Location.CopyFrom(StockHolding.Location);
        Item.Dimensions.CopyFrom(StockHolding.Dimensions, true);
        Item.Job.CopyFrom(StockHolding.Job);
        Item.Cost = StockHolding.AverageValue;
        Item.EditType = PickingListItemEditType.Source;
        
        // Item.Quantity and its requisition are read here, before the first record replaces the
        // quantity with its taken amount and may give Item that record's requisition.
        double remaining = Item.Quantity;
        Guid requisition = Item.JobRequisitionItem.ID;
        
        List<PickingListItem> items = new List<PickingListItem>();
        
        foreach (var record in records)
        {
            PickingListItem item;
            if (items.Count == 0)
            {
                item = Item;
            }
            else
            {
                // Later records get a new line that copies Item's values, which by now are the
                // holding's values.
                item = new PickingListItem()
                {
                    Done = Item.Done,
                    Description = Item.Description,
                    PickingList = { ID = Item.PickingList.ID },
                };
                item.Image.CopyFrom(Item.Image);
                item.JobRequisitionItem.CopyFrom(Item.JobRequisitionItem);
                item.JobRequisitionItem.ID = requisition;
                item.Product.CopyFrom(Item.Product);
                item.Style.CopyFrom(Item.Style);
                item.Location.CopyFrom(Item.Location);
                item.Dimensions.CopyFrom(Item.Dimensions, true);
                item.Job.CopyFrom(Item.Job);
                item.EditType = PickingListItemEditType.Source;
            }

            // Same rule as SaveAllocations: a line with no requisition that takes reserved stock
            // of the picking list's job adopts that requisition.
            if (item.JobRequisitionItem.ID == Guid.Empty && item.PickingList.Job.ID == StockHolding.Job.ID && record.ID != Guid.Empty)
            {
                item.JobRequisitionItem.ID = record.ID;
            }
            
            item.SourceJRI.ID = record.ID;
            item.Quantity = record.Taken;
            item.ActualQuantity = record.Taken;
            item.Cost = StockHolding.AverageValue;
            item.Done = true;
            // For example, with Quantity 10 and records taking 6 of general stock and 2 of a
            // requisition, there are done lines of 6 and 2, and remaining is 2.
            remaining -= record.Taken;
            items.Add(item);
        }

        // This check is a strict comparison, not the tolerance check used by SaveAllocations. The
        // open leftover line gets no location or job.
        if (remaining > 0)
        {
            PickingListItem item = new PickingListItem()
            {
                Done = false,
                Description = Item.Description,
                PickingList = { ID = Item.PickingList.ID },
                SourceJRI =
                {
                    ID = Guid.Empty,
                },
                Quantity = remaining,
            };
            item.Image.CopyFrom(Item.Image);
            item.JobRequisitionItem.CopyFrom(Item.JobRequisitionItem);
            item.JobRequisitionItem.ID = requisition;
            item.Product.CopyFrom(Item.Product);
            item.Style.CopyFrom(Item.Style);
            item.Dimensions.CopyFrom(Item.Dimensions, true);
            items.Add(item);
        }
        
        Client.Save(items, "Edited by user.");
        
        Result = items.ToArray();
    }
    
    #endregion
    
    #region Bill of Materials
    
    /// <summary>
    /// Reloads the BOM grid, which has been bound to the item in the constructor.
    /// </summary>
    private void LoadBOMItems()
    {
        BOMItems.Refresh(true, true);
    }

    /// <summary>
    /// At least one BOM row must have a nonzero quantity.
    /// </summary>
    private bool CanSaveBOMItems()
    {
        return BOMItems.Data.Rows.Any(r => !CoreUtils.IsEffectivelyEqual(r.Get<JobBOMSummary, double>(x => x.Quantity, true), 0, CoreUtils.TOLERANCE));
    }

    private void SaveBOMItems()
    {
        // Item is listed up front, but the save is skipped if no BOM row has a quantity.
        List<PickingListItem> items = new List<PickingListItem>()
        {
            Item
        };

        var boms = BOMItems.Data.Rows.Where(r => !CoreUtils.IsEffectivelyEqual(r.Get<JobBOMSummary, double>(x => x.Quantity, true), 0, CoreUtils.TOLERANCE)).Select(r => r.ToObject<JobBOMSummary>()).ToArray();

        var bom = boms.FirstOrDefault();

        if (bom == null) return;
        
        // The first BOM row with a quantity reshapes Item. Its location, job and done state are
        // left unchanged.
        Item.Product.CopyFrom(bom.Product);
        Item.Style.CopyFrom(bom.Style);
        Item.Dimensions.CopyFrom(bom.Dimensions, true);
        Item.EditType = PickingListItemEditType.Source;
        Item.Quantity = bom.Quantity;

        // Each further BOM row becomes a new open line, described by its product name, with no
        // location, job or requisition.
        foreach (var b in boms.Skip(1))
        {
            PickingListItem item = new PickingListItem()
            {
                PickingList = { ID = Item.PickingList.ID },
                Done = false,
                Description = b.Product.Name,
            };
            item.Product.CopyFrom(b.Product);
            item.Style.CopyFrom(b.Style);
            item.Dimensions.CopyFrom(b.Dimensions, true);
            item.EditType = PickingListItemEditType.Source;
            item.Quantity = b.Quantity;
            items.Add(item);
        }
        
        Client.Save(items, "Edited by user.");
        
        Result = items.ToArray();
    }

    private void BOMItems_OnOnChanged(object sender, EventArgs e)
    {
        CheckCanSave();
    }

    #endregion
    
    #region Job Requisition Items
    
    /// <summary>
    /// Reloads the requisition grid, which has been bound to the item in the constructor.
    /// </summary>
    private void LoadJobRequisitionItems()
    {
        JobRequisitionItemsGrid.Refresh(true, true);
    }

    /// <summary>
    /// At least one requisition row must have a nonzero quantity.
    /// </summary>
    private bool CanSaveJobRequisitionItems()
    {
        return JobRequisitionItemsGrid.Data.Rows.Any(r=> !CoreUtils.IsEffectivelyEqual(r.Get<JobJRISummary, double>(x=> x.Quantity, true), 0, CoreUtils.TOLERANCE));
    }

    /// <summary>
    /// Follows the same pattern as SaveBOMItems, but each line also links to its requisition item.
    /// </summary>
    private void SaveJobRequisitionItems()
    {
        List<PickingListItem> items = new List<PickingListItem>()
        {
            Item
        };

        var jris = JobRequisitionItemsGrid.Data.Rows.Where(r => !CoreUtils.IsEffectivelyEqual(r.Get<JobJRISummary, double>(x => x.Quantity, true), 0, CoreUtils.TOLERANCE)).Select(r => r.ToObject<JobJRISummary>()).ToArray();

        var jri = jris.FirstOrDefault();

        // If no row has a quantity, nothing is saved and Result stays null.
        if (jri == null) return;
        
        Item.Product.CopyFrom(jri.JRI.Product);
        Item.Style.CopyFrom(jri.JRI.Style);
        Item.Dimensions.CopyFrom(jri.JRI.Dimensions, true);
        // Item is re-linked to the first chosen requisition item, along with its product, style
        // and dimensions.
        Item.JobRequisitionItem.CopyFrom(jri.JRI);
        Item.EditType = PickingListItemEditType.Source;
        Item.Quantity = jri.Quantity;

        // Each further requisition row becomes a new open line for its own requisition item.
        foreach (var j in jris.Skip(1))
        {
            PickingListItem item = new PickingListItem()
            {
                PickingList = { ID = Item.PickingList.ID },
                Done = false,
                Description = j.JRI.Product.Name,
            };
            item.Product.CopyFrom(j.JRI.Product);
            item.Style.CopyFrom(j.JRI.Style);
            item.Dimensions.CopyFrom(j.JRI.Dimensions, true);
            item.JobRequisitionItem.CopyFrom(j.JRI);
            item.EditType = PickingListItemEditType.Source;
            item.Quantity = j.Quantity;
            items.Add(item);
        }
        
        Client.Save(items, "Edited by user.");
        
        Result = items.ToArray();
    }

    private void JobRequisitionItems_OnOnChanged(object sender, EventArgs e)
    {
        CheckCanSave();
    }
    #endregion

    #region Product Instances

    /// <summary>
    /// Loads products and instances, hides the instance style ID and dimension columns, and then
    /// pre-selects the item's product in the same deferred way as the holding page.
    /// </summary>
    private void LoadProductInstances()
    {
        ProductInstancesProducts.Refresh(true, true);
        ProductInstances.Refresh(true, false);
        
        foreach (var column in Columns.None<ProductInstance>().Add(x => x.Style.ID).AddDimensionsColumns(x => x.Dimensions))
        {
            ProductInstances.HiddenColumns.Add(column);
        }

        if (Item.Product.ID != Guid.Empty)
        {
            Dispatcher.BeginInvoke(() =>
            {
                bool can(CoreRow x)
                {
                    return x.Get<Product, Guid>(x => x.ID, true) == Item.Product.ID;
                }
                
                ProductInstancesProducts.SelectedRows = ProductInstancesProducts.Data.Rows.Where(can).ToArray();
                if(ProductInstancesProducts.SelectedRows.Any())
                    ProductInstancesProducts.ScrollIntoView(ProductInstancesProducts.SelectedRows[0]);
            });
        }
    }
    
    /// <summary>
    /// Needs a product, a chosen instance, and a positive Item.Quantity, which the user can change
    /// through RequiredQuantity.
    /// </summary>
    private bool CanSaveProductInstances()
    {
        return ProductInstances.Product != null && SelectedProductInstance != null && RequiredQuantity > 0;
    }

    /// <summary>
    /// Re-points Item to the chosen instance's product, style and dimensions and clears its
    /// location. It then saves this single line. The quantity is whatever Item.Quantity holds at
    /// that point.
    /// </summary>
    private void SaveProductInstances()
    {
        if (ProductInstances.Product == null) return;
        if (SelectedProductInstance == null) return;
        Item.Product.CopyFrom(ProductInstances.Product);
        Item.Style.CopyFrom(SelectedProductInstance.Style);
        Item.Dimensions.CopyFrom(SelectedProductInstance.Dimensions, true);
        Item.Location.ID = Guid.Empty;
        Item.EditType = PickingListItemEditType.Source;
        Client.Save(Item, "Edited by user.");
        
        Result = new PickingListItem[] { Item };
    }
    
    private void ProductInstancesProducts_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        // The chosen product filters the instance grid. Choosing another product leaves
        // SelectedProductInstance unchanged until the instance selection changes.
        ProductInstances.Product = e.Rows != null && e.Rows.Length > 0? e.Rows[0].ToObject<Product>() : null;
        ProductInstances.Refresh(false, true);
        CheckCanSave();
    }

    /// <summary>
    /// The instance row chosen last, or null. Only its style and dimensions are used when saving.
    /// </summary>
    private ProductInstance SelectedProductInstance;
    
    private void ProductInstances_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
    {
        SelectedProductInstance = e.Rows is { Length: > 0 } ? e.Rows[0].ToObject<ProductInstance>() : null;
        CheckCanSave();
    }

    #endregion
    
    #region Custom

    private static readonly Columns<PickingListItem> ActualCustomColumns = Columns.None<PickingListItem>()
        .Add(x => x.Product.ID)
        .Add(x => x.Style.ID)
        .Add(x => x.Dimensions)
        .Add(x => x.Description)
        .Add(x => x.Location.ID)
        .Add(x => x.Quantity)
        .Add(x => x.ActualQuantity);

    private static readonly Columns<PickingListItem> RequstedCustomColumns = Columns.None<PickingListItem>()
        .Add(x => x.Product.ID)
        .Add(x => x.Style.ID)
        .Add(x => x.Dimensions)
        .Add(x => x.Description)
        .Add(x => x.Location.ID)
        .Add(x => x.Quantity)
        .Add(x => x.ActualQuantity);

    /// <summary>
    /// The form edits Item itself, so its changes appear on the saved line and are undone by
    /// Cancel.
    /// </summary>
    private void LoadCustom()
    {
        CustomEditorGrid.Setup(typeof(PickingListItem));
        CustomEditorGrid.Items = new BaseObject[] { Item };
    }

    private void CustomEditorGrid_OnFormCustomiseEditor(IDynamicEditorForm sender, object items, DynamicGridColumn column, BaseEditor editor)
    {
        // The set is chosen by allowActual, and columns are matched by name.
        Columns<PickingListItem> columns = _allowActual ? ActualCustomColumns : RequstedCustomColumns;
        editor.Editable = columns.Contains(column.ColumnName) ? Editable.Enabled : Editable.Disabled;
    }

    private void SaveCustom()
    {
        // Marking the line Custom makes the constructor open this page the next time the line is
        // edited, because only Source lines open a sourcing page.
        Item.EditType = PickingListItemEditType.Custom;
        Client.Save(Item, "Custom edited by user.");
        Result = new PickingListItem[] { Item };
    }
    #endregion
}
