/*
 * Drives a popup for picking stock locations. It loads three models (locations, warehouses and
 * areas) and filters the locations through SearchLocation, using the chosen warehouse, the chosen
 * area, the tab and the persisted settings. A picked location is reported through
 * OnLocationSelected. Filters change through the menu, the tab and the warehouse and area picker
 * popups. Each change updates Settings or the Warehouse and Area shells, saves the settings to
 * local configuration so they carry over to the next open, and then re-runs Locations.Search.
 */
using Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using System.Linq.Expressions;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

/// <summary>
/// Filter choices saved to and loaded from local configuration, written back whenever a menu item
/// or the tab changes them.
/// </summary>
public class StockLocationSelectionViewModelSettings : ILocalConfigurationSettings
{
    public bool IncludeInactive { get; set; } = false;
    public bool Favourites { get; set; } = false;

    /// <summary>
    /// All switches off the stocktake check in SearchLocation, while Current and Overdue narrow the
    /// list further.
    /// </summary>
    public StockLocationStockTakeStatus StockTakeStatus { get; set; } = StockLocationStockTakeStatus.All;
}

/// <summary>
/// Per-use options set by the caller: Title becomes the module title, AllowAdd adds the create item
/// to the menu, and DisplayStockTakeInfo adds the three stocktake filter items.
/// </summary>
public class StockLocationSelectionViewModelOptions
{
    public string Title { get; set; } = "Select Location";
    public bool AllowAdd { get; set; } = true;
    public bool DisplayStockTakeInfo { get; set; } = false;
}

public partial class StockLocationSelectionViewModel : ModuleViewModel
{

    public override string Title => Options.Title;

    [ObservableProperty]
    private bool _multiSelect;

    [ObservableProperty]
    private DateTime _lastUpdated;

    public StockLocationSelectionViewModelSettings Settings { get; private set; }
    
    public StockLocationSelectionViewModelOptions Options { get; private set; } = new();

    public StockLocationModel Locations { get; }

    public StockWarehouseModel Warehouses { get; }

    public StockAreaModel Areas { get; }

    /// <summary>
    /// Current warehouse filter; a shell whose ID is Guid.Empty means no warehouse filter in
    /// SearchLocation and in the area picker.
    /// </summary>
    [ObservableProperty]
    private StockWarehouseShell _warehouse = new();

    /// <summary>
    /// Current area filter, where a Guid.Empty ID means any area; it is reset whenever Warehouse
    /// changes.
    /// </summary>
    [ObservableProperty]
    private StockAreaShell _area = new();

    /// <summary>
    /// Tab 0 lists locations by warehouse and area, and tab 1 lists favourites; the value mirrors
    /// Settings.Favourites.
    /// </summary>
    [ObservableProperty]
    private int _selectedTab = 0;

    /// <summary>
    /// Location IDs that SearchLocation rejects before any other test.
    /// </summary>
    [ObservableProperty]
    private IEnumerable<Guid> _excluded = [];

    [ObservableProperty]
    private string _searchText = "";
    
    public Action<StockLocationShell>? OnLocationSelected { get; set; }

    public CoreObservableCollection<StockLocationShell> Selected { get; }

    public StockLocationSelectionViewModel()
    {
        // Settings are loaded first because SelectedTab below and the menu built later both read
        // them.
        this.Settings = new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Load();
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.lines, BuildMenu));
        
        Locations = new StockLocationModel(DataAccess, () => new Filter<StockLocation>().All(), () => nameof(StockLocationSelectionViewModel));
        Warehouses = new StockWarehouseModel(DataAccess, () => new Filter<StockWarehouse>().All(), () => DefaultCacheFileName<StockWarehouseShell>());
        Areas = new StockAreaModel(DataAccess, () => new Filter<StockArea>().All(), () => DefaultCacheFileName<StockAreaShell>());
        Selected = new CoreObservableCollection<StockLocationShell>();
        Selected.CollectionChanged += SelectedChanged;
        // The generated setter calls OnSelectedTabChanged only when the value changes, so when
        // Favourites was saved as true this line also saves the settings and runs a search.
        this.SelectedTab = this.Settings.Favourites ? 1 : 0;
    }

    /// <summary>
    /// Predicate for generic shells: anything that is not a StockLocationShell is rejected, and the
    /// rest go through SearchLocation.
    /// </summary>
    public bool FilterShell(IShell shell)
    {
        if (shell is not StockLocationShell location)
            return false;
        return SearchLocation(location);
    }

    private bool SearchLocation(StockLocationShell shell)
    {
        if (Excluded.Contains(shell.ID))
            return false;
        if (!Settings.IncludeInactive && !shell.Active)
            return false;
        // The conditional operator binds loosest, so in favourites mode only the Favourite flag
        // counts and area and warehouse are ignored; otherwise a location fails if it lies outside
        // a set area or outside a set warehouse.
        if (Settings.Favourites ? !shell.Favourite : Area.ID != Guid.Empty && shell.AreaID != Area.ID ||
             Warehouse.ID != Guid.Empty && shell.WarehouseID != Warehouse.ID)
            return false;
        // Only locations that passed the tests above reach this check. Current keeps locations
        // with a stocktake ID set, and Overdue keeps those with a frequency other than None whose
        // next stocktake date is today or earlier, so a location due yesterday passes while one
        // due tomorrow fails.
        if (Settings.StockTakeStatus != StockLocationStockTakeStatus.All)
        {
            if (Settings.StockTakeStatus == StockLocationStockTakeStatus.Current && shell.StocktakeId != Guid.Empty)
                return true;
            if (Settings.StockTakeStatus == StockLocationStockTakeStatus.Overdue &&
                shell.StocktakeFrequency != StockTakeFrequency.None && shell.NextStocktake.Date <= DateTime.Today)
                return true;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Builds the menu each time it is requested, so the ticks show Settings at that moment. Every
    /// filter item changes Settings on the UI thread, saves them and re-runs the location search
    /// with SearchLocation.
    /// </summary>
    private CoreMenu<IImage> BuildMenu()
    {
        var result = new CoreMenu<IImage>();
        if (Options.AllowAdd)
        {
            result.AddItem("Create New Location", Images.plus, async () =>
            {
                // The new location is prefilled with the current warehouse and area filters so it
                // appears under them after saving.
                var location = await Navigation.Popup<StockLocationDetailsViewModel, StockLocationShell?>(model =>
                {
                    model.Warehouses = Warehouses;
                    model.Areas = Areas;
                    var newLocation = Locations.CreateItem();
                    newLocation.WarehouseID = Warehouse.ID;
                    newLocation.AreaID = Area.ID;
                    model.Location = newLocation;
                });
                // A null result means the popup returned no location, so nothing is committed or
                // saved.
                if (location != null)
                {
                    Locations.CommitItem(location);
                    await Locations.SaveAsync("Location Details Updated");
                    // Reloads so the saved location shows in the filtered list.
                    await Locations.RefreshAsync();
                }
                return true;
            });
            result.AddSeparator();
        }
        if (Options.DisplayStockTakeInfo)
        {
            result.AddItem("All Locations", Settings.StockTakeStatus == StockLocationStockTakeStatus.All ? Images.tick : null, async () =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Settings.StockTakeStatus = StockLocationStockTakeStatus.All;
                    new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Save(Settings);
                    Locations.Search(SearchLocation);
                });
                return true;
            });
            result.AddItem("Current Stocktakes Only", Settings.StockTakeStatus == StockLocationStockTakeStatus.Current ? Images.tick : null, async () =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Settings.StockTakeStatus = StockLocationStockTakeStatus.Current;
                    new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Save(Settings);
                    Locations.Search(SearchLocation);
                });
                return true;
            });
            result.AddItem("Overdue Stocktakes Only", Settings.StockTakeStatus == StockLocationStockTakeStatus.Overdue ? Images.tick : null, async () =>
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    Settings.StockTakeStatus = StockLocationStockTakeStatus.Overdue;
                    new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Save(Settings);
                    Locations.Search(SearchLocation);
                });
                return true;
            });
            result.AddSeparator();
        }
        result.AddItem("Include Inactive Locations", Settings.IncludeInactive ? Images.tick : null, async () =>
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Flips the flag each time, unlike the stocktake items, which set a fixed status.
                Settings.IncludeInactive = !Settings.IncludeInactive;
                new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Save(Settings);
                Locations.Search(SearchLocation);
            });
            return true;
        });
        return result;
    }

    /// <summary>
    /// Reloads only the locations; warehouses and areas are refreshed when their pickers open.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await Locations.RefreshAsync();
        return TimeSpan.Zero;
    }
    
    /// <summary>
    /// An area chosen under the old warehouse would no longer match, so the area filter is cleared.
    /// </summary>
    partial void OnWarehouseChanged(StockWarehouseShell value)
    {
        Area = new StockAreaShell();
    }

    partial void OnSelectedTabChanged(int value)
    {
        // Tab 1 is the favourites view, and the flag is saved so the next open starts on the same
        // tab.
        Settings.Favourites = value == 1;
        new LocalConfiguration<StockLocationSelectionViewModelSettings>("").Save(Settings);
        Locations.Search();
    }

    /// <summary>
    /// Opens a picker over all warehouses, whose "All Warehouses" button closes it with a fresh
    /// shell. The popup allows several selections, but only the first result is kept, and an empty
    /// result also falls back to a fresh shell.
    /// </summary>
    [RelayCommand]
    private async Task SelectWarehouse()
    {
        var allWarehouses = new StockWarehouseShell();
        var result = await SelectionViewModel.ExecutePopup<StockWarehouseShell>(model =>
        {
            model.SelectionPageMode = SelectionPageMode.MultiSelect;
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<StockWarehouseShell>
                {
                    Column = x => x.Code,
                    Width = GridLength.Auto
                }).Add(new AvaloniaDataGridTextColumn<StockWarehouseShell>
                {
                    Column = x => x.Description,
                    Width = GridLength.Star
                }).EndUpdate();
            model.Buttons.Add(new SelectionViewButton
            {
                Text = "All Warehouses",
                Command = new RelayCommand(() =>
                {
                    model.Close([allWarehouses]);
                })
            });
        }, args =>
        {
            Warehouses.Refresh(args.Force);
            return Warehouses;
        });
        // A null result leaves the current warehouse filter and the list untouched.
        if (result == null)
            return;
        Warehouse = result.FirstOrDefault() ?? new StockWarehouseShell();
        Locations.Search();
    }
    
    /// <summary>
    /// Works like SelectWarehouse but for areas, listing only areas of the current warehouse unless
    /// no warehouse is set.
    /// </summary>
    [RelayCommand]
    private async Task SelectArea()
    {
        var allAreas = new StockAreaShell();
        var result = await SelectionViewModel.ExecutePopup<StockAreaShell>(model =>
        {
            model.SelectionPageMode = SelectionPageMode.MultiSelect;
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<StockAreaShell>
                {
                    Column = x => x.Code,
                    Width = GridLength.Auto
                }).Add(new AvaloniaDataGridTextColumn<StockAreaShell>
                {
                    Column = x => x.Description,
                    Width = GridLength.Star
                }).EndUpdate();
            model.Buttons.Add(new SelectionViewButton
            {
                Text = "All Areas",
                Command = new RelayCommand(() =>
                {
                    model.Close([allAreas]);
                })
            });
        }, args =>
        {
            // The predicate is set on each load so the list follows the warehouse chosen at that
            // moment.
            Areas.SearchPredicate = shell =>
                Warehouse.ID == Guid.Empty || shell.WarehouseID == Warehouse.ID;
            Areas.Refresh(args.Force);
            return Areas;
        });
        if (result == null)
            return;
        Area = result.FirstOrDefault() ?? new StockAreaShell();
        Locations.Search();
    }

    /// <summary>
    /// Passes the tapped location to the caller's callback, and does nothing if no callback is set.
    /// </summary>
    [RelayCommand]
    private void SelectLocation(StockLocationShell shell)
    {
        OnLocationSelected?.Invoke(shell);
    }

    private void SelectedChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
    }
}
