/*
 * Drives a quick-pick screen where each scanned barcode must hold a GUID, which is looked up first
 * as a stock location and then as a product to list matching stock holdings. Tapping a holding
 * asks for a quantity and adds a picking list item, creating the picking list on first use. The
 * open list's ID is stored in local configuration (Cache), so a later refresh can resume an
 * unfilled list together with its job. CheckLatestPickingList loads Cache and PickingListModel, so
 * it must run before HoldingClicked creates or saves anything. Completing the list clears the
 * stored ID.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform.Barcodes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Avalonia.Components;
namespace PRS.Avalonia.Modules;

public partial class WarehouseQuickPickViewModel: ModuleViewModel
{
    public override string Title => "Quick Pick Stock - New Picking List";

    [ObservableProperty]
    private ScannerViewModel _scanner = new();
    
    [ObservableProperty]
    private ProductShell? _scannedProduct;
    
    [ObservableProperty]
    private StockLocationShell? _scannedStockLocation;
    
    [ObservableProperty]
    private StockHoldingModel _holdings = new(DataAccess, () => Filter.None<StockHolding>());

    [ObservableProperty]
    private bool _somethingScanned;

    [ObservableProperty]
    private bool _showLocations;
    
    [ObservableProperty]
    private PickingListModel? _pickingListModel;
    
    [ObservableProperty]
    private PickingListShell? _pickingList;
    
    [ObservableProperty]
    private PickingListItemModel? _pickingListItems;
    
    [ObservableProperty]
    private int _selectedTab = 0;
    
    /// <summary>
    /// Rebuilds the primary menu on every tab change. Only tab 1 gets the tick entry that runs
    /// CompletePickingList, and switching to it also reloads the list's items.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        PrimaryMenu.Items.Clear();
        if (value == 1)
        {
            GetPickingListItems().ErrorIfFail();
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, CompletePickingList));
        }
    }
    
    /// <summary>
    /// The scanner accepts both product and location codes, and every scan is routed to
    /// OnItemScanned.
    /// </summary>
    public WarehouseQuickPickViewModel() : base()
    {
        Scanner.Mode = ScannerMode.Product | ScannerMode.Location;
        Scanner.ItemScanned = OnItemScanned;
    }
    
    /// <summary>
    /// Returns false without saving when there is no list, when no job is set, or when the user
    /// cancels. On confirm it first clears the stored ID so the next refresh starts a fresh list.
    /// It then stamps Filled and StockUpdated with the current time and appends a note giving the
    /// day/month/year date and 12-hour time.
    /// </summary>
    private async Task<bool> CompletePickingList()
    {
        if (PickingList is null)
        {
            await MessageDialog.ShowMessage("No picking list selected");
            return false;
        }

        if (PickingList.JobID == Guid.Empty)
        {
            await MessageDialog.ShowMessage("Please Select a Job");
            return false;
        }
        
        if (await MessageDialog.ShowYesCancel("Are you sure you wish to complete this picking list?"))
        {
            PickingList.RequestedByID = Repositories.Me.ID;
            PickingList.Due = DateTime.Now;
            
            Cache.CurrentPickingListID = Guid.Empty;
            LocalConfiguration.Save(Cache);
            
            PickingList.Filled = DateTime.Now;
            PickingList.Entity.StockUpdated = DateTime.Now;
            PickingList.Notes = [..PickingList.Notes, $"Quick Pick created by {Repositories.Me.Name} on {PickingList.Filled:dd/MM/yyyy} at {PickingList.Filled:h:mm tt}"];
            await PickingList.SaveAsync("Picking List completed Mobile");
            Navigation.Back();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Local settings holding CurrentPickingListID. It is only assigned in CheckLatestPickingList.
    /// </summary>
    private WarehouseQuickPickSettings Cache;

    /// <summary>
    /// Lets HoldingClicked skip reloading Cache once a refresh has already run the check.
    /// </summary>
    private bool checkedLatestPickingList = false;
    
    /// <summary>
    /// Resumes the stored list only if it still exists and has never been filled. Otherwise the
    /// stored ID is reset to Guid.Empty and saved. It ends with a non-null PickingListModel in
    /// every case.
    /// </summary>
    private async Task CheckLatestPickingList()
    {
        Cache = LocalConfiguration.Load<WarehouseQuickPickSettings>(true);
        if (Cache.CurrentPickingListID != Guid.Empty)
        {
            var pickingListQuery =
                new Client<PickingList>().Query(
                    FilterBuilder.IsEqualTo<PickingList, Guid>(x => x.ID, Cache.CurrentPickingListID));
            
            var result = pickingListQuery.Rows.FirstOrDefault();
            if (result is not null)
            {
                // A Filled value of DateTime.MinValue marks a list that was never completed. A
                // completed list is not resumed.
                if (result.Get<PickingListShell, DateTime>(x => x.Filled, true) == DateTime.MinValue)
                {
                    PickingListModel = new PickingListModel(DataAccess, () => FilterBuilder.IsEqualTo<PickingList, Guid>(x => x.ID, result.Get<PickingListShell, Guid>(x => x.ID, true)));
                    await PickingListModel.RefreshAsync(true);
                    PickingList = PickingListModel.FirstOrDefault();
                    UpdateTitle("Quick Pick Stock - " + PickingList?.Title);
                    if (PickingList is not null && PickingList.JobID != Guid.Empty)
                    {
                        // Loads the resumed list's job so SelectedJob shows it, but only when a
                        // job ID is set.
                        var jModel = new JobModel(DataAccess, () => FilterBuilder.IsEqualTo<Job, Guid>(x => x.ID, PickingList.JobID)!, () => DefaultCacheFileName<JobShell>());
                        await jModel.RefreshAsync(true);
                        SelectedJob = jModel.Items.FirstOrDefault();
                    }
                    checkedLatestPickingList = true;
                }
                else
                {
                    Cache.CurrentPickingListID = Guid.Empty;
                    LocalConfiguration.Save(Cache);
                }
            }
            else
            {
                Cache.CurrentPickingListID = Guid.Empty;
                LocalConfiguration.Save(Cache);
            }
        }
        // This empty-filter model is created only when no list was resumed. It exists so
        // HoldingClicked can call CreateItem on it.
        PickingListModel ??= new PickingListModel(DataAccess, () => new Filter<PickingList>().None());
        checkedLatestPickingList = true;
    }
    

    /// <summary>
    /// Setting Notes here fires OnNotesChanged, which saves the list whenever the joined text
    /// differs from the current value.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await CheckLatestPickingList();
        if (PickingList is not null)
        {
            Notes = string.Join('\n', PickingList.Notes);
        }
        return TimeSpan.Zero;
    }

    private async Task GetPickingListItems()
    {
        if (PickingList is null)
            return;
        
        // The model is built once. Its filter lambda reads PickingList.ID each time it refreshes.
        PickingListItems ??= new PickingListItemModel(DataAccess,
            () => FilterBuilder.IsEqualTo<PickingListItem, Guid>(x => x.PickingList.ID, PickingList.ID));
        await PickingListItems.RefreshAsync(true);
    }

    /// <summary>
    /// Only the first barcode in the set is used. A raw value that is not a GUID returns false
    /// before any lookup. Location matches win over product matches, and false is returned only
    /// when the ID matches neither.
    /// </summary>
    private async Task<bool> OnItemScanned(IReadOnlySet<BarcodeResult> results)
    {
        var result = results.FirstOrDefault();
        if (result is null)
            return false;

        if (!Guid.TryParse(result.RawValue, out var id))
            return false;

        var StockLocations =
            new StockLocationModel(DataAccess, () => FilterBuilder.IsEqualTo<StockLocation, Guid>(x => x.ID, id));
        await StockLocations.RefreshAsync(true);
        ScannedStockLocation = StockLocations.FirstOrDefault();
        if (ScannedStockLocation is not null)
        {
            // All holdings at one location share that location, so the location column is hidden.
            ShowLocations = false;
            Holdings.Filter = () => FilterBuilder.IsEqualTo<StockHolding, Guid>(x => x.Location.ID, ScannedStockLocation.ID);
            await Holdings.RefreshAsync(true);
            foreach (var holding in Holdings.Items)
            {
                // Rounds units to three decimals for display, for example 2.34567 becomes 2.346.
                holding.Units = Math.Round(holding.Units, 3);
            }
            // The camera is re-enabled on the UI thread after each successful scan.
            Dispatcher.UIThread.Post(() =>
            {
                Scanner.CameraEnabled = true;
            });
            SomethingScanned = true;
            return true;
        }

        var Products = new ProductModel(DataAccess, () => FilterBuilder.IsEqualTo<Product, Guid>(x => x.ID, id));
        await Products.RefreshAsync(true);
        ScannedProduct = Products.FirstOrDefault();
        if (ScannedProduct is not null)
        {
            // A product can be held in several places, so locations are shown.
            ShowLocations = true;
            Holdings.Filter = () => FilterBuilder.IsEqualTo<StockHolding, Guid>(x => x.Product.ID, ScannedProduct.ID);
            await Holdings.RefreshAsync(true);
            Dispatcher.UIThread.Post(() =>
            {
                Scanner.CameraEnabled = true;
            });
            SomethingScanned = true;
            return true;
        }

        return false;
    }
    
    [RelayCommand]
    private async Task HoldingClicked(StockHoldingShell shell)
    {
        // Cache and PickingListModel are only set by CheckLatestPickingList, so it must have run
        // before a new list can be created or saved.
        if (!checkedLatestPickingList)
        {
            await CheckLatestPickingList();
        }
        
        // The scanner is hidden while the quantity dialog is open. The finally block restores it
        // on every exit, including cancel and errors.
        Scanner.ScannerVisible = false;
        

        try
        {
            var quantity = await DoubleDialog.Execute("Select Quantity", null);
            // A null quantity means the dialog was cancelled.
            if (quantity is null) return;
            // For example, asking for 5 against a holding of 3.5 units shows the message and adds
            // nothing.
            if (quantity > shell.Units)
            {
                await MessageDialog.ShowMessage($"Quantity cannot exceed available stock ({shell.Units})");
                return;
            }
            if (PickingList is null)
            {
                // First pick creates the list: due tomorrow, with the current user as requester,
                // employee and taker. Its ID goes into Cache so a restart resumes it.
                var newPickingList = PickingListModel.CreateItem();
                newPickingList.Entity.Title = "Quick Pick";
                newPickingList.RequestedByID = Repositories.Me.ID;
                newPickingList.EmployeeID = Repositories.Me.ID;
                newPickingList.Due = DateTime.Now.AddDays(1);
                newPickingList.TakenByID = Repositories.Me.ID;
                await newPickingList.SaveAsync("New Picking List");
                PickingList = newPickingList;
                Cache.CurrentPickingListID = newPickingList.ID;
                LocalConfiguration.Save(Cache);
            }

            // Captured in a local so the items filter stays bound to this list's ID.
            var pickingListId = PickingList.ID;

            if (PickingListItems is null)
            {
                PickingListItems = new PickingListItemModel(DataAccess,
                    () => FilterBuilder.IsEqualTo<PickingListItem, Guid>(x => x.PickingList.ID, pickingListId));
                await PickingListItems.RefreshAsync(true);
            }
            
            // The new item copies product, location, style, job and every dimension field from the
            // holding. Quantity and ActualQuantity both get the picked amount.
            var item = PickingListItems.CreateItem();
            item.Entity.PickingList.ID = pickingListId;
            item.Entity.Product.ID = shell.ProductID;
            item.Entity.Location.ID = shell.LocationID;
            item.Entity.Dimensions.Unit.ID = shell.DimensionsUnitID;
            item.Entity.Dimensions.Quantity = shell.DimensionsQuantity;
            item.Entity.Dimensions.Length = shell.DimensionsLength;
            item.Entity.Dimensions.Width = shell.DimensionsWidth;
            item.Entity.Dimensions.Height = shell.DimensionsHeight;
            item.Entity.Dimensions.Weight = shell.DimensionsWeight;
            item.Entity.Dimensions.Value = shell.DimensionsValue;
            item.Entity.Style.ID = shell.StyleID;
            item.Quantity = quantity.Value;
            item.ActualQuantity = quantity.Value;
            item.JobID = shell.JobID;
            item.Entity.Dimensions.UnitSize = shell.DimensionsUnitSize;
            
            await item.SaveAsync("Added from Quick Pick");
        }
        finally
        {
            Scanner.ScannerVisible = true;
        }
    }

    /// <summary>
    /// The camera runs only while the module is active.
    /// </summary>
    protected override Task OnActivated()
    {
        Scanner.CameraEnabled = true;
        return base.OnActivated();
    }

    protected override Task OnDeactivated()
    {
        Scanner.CameraEnabled = false;
        return base.OnDeactivated();
    }
    
    [ObservableProperty]
    private JobShell? _selectedJob; 

    /// <summary>
    /// The chosen job is kept even when no list exists yet. It is written to the list only once the
    /// list exists, with a default title when the title is empty.
    /// </summary>
    [RelayCommand]
    private async Task SelectJob()
    {
        var job = await SelectionViewModel.SelectJob();
        if (job is null) 
            return;
        
        SelectedJob = job;
        
        if (PickingList is null)
            return;
        
        PickingList.Entity.Job.ID = SelectedJob.ID;
        if (string.IsNullOrEmpty(PickingList.Title))
            PickingList.Entity.Title = "Picking List Created by Quick Pick";
        
        PickingList.Save("Updated Job");
    }

    [ObservableProperty]
    private string? _notes;

    /// <summary>
    /// Splits on newline, mirroring the join in OnRefresh, and saves the list on each change.
    /// </summary>
    partial void OnNotesChanged(string value)
    {
        if (PickingList is null)
            return;
        
        PickingList.Notes = value.Split('\n');
        PickingList.Save("Updated Notes");
    }
    
    [RelayCommand]
    private async Task RemovePickingListItem(object? item)
    {
        if (item is not PickingListItemShell shell)
            return;
        
        if (PickingList is null)
            return;
        
        var itemToRemove = PickingListItems.FirstOrDefault(x => x.ID == shell.ID);
        if (itemToRemove == null)
            return;
        
        await itemToRemove.DeleteAsync("Removed Item from Quick Pick");
        await PickingList.SaveAsync("Removed Item from Quick Pick");
        await OnRefresh();
        
    }
    
    [RelayCommand]
    private async Task EditPickingListItem(object? item)
    {
        if (item is not PickingListItemShell shell)
            return;

        var quantity = await DoubleDialog.Execute("Select Quantity", null);
        if (quantity is null) return;
        
        shell.ActualQuantity = (double)quantity;
        shell.Quantity = (double)quantity;
        
        await shell.SaveAsync("Updated Quantity");
    }
}
