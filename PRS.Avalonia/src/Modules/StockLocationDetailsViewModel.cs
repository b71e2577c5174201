/*
 * Lets a popup edit one stock location's warehouse, area and stocktake schedule. Assigning
 * Location copies its frequency and next stocktake date into the bound properties, creates the
 * warehouse and area models the first time, reloads both, and selects the entries that match the
 * location's IDs. While that load runs, bChanging stops the change handlers from writing back into
 * Location. Later edits to either selection, the frequency or the date are written straight into
 * Location, and picking a warehouse narrows the area list to that warehouse. Ok closes the popup
 * with Location, and Cancel closes it with null.
 */
using System.Diagnostics.CodeAnalysis;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;
using System.Linq;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class StockLocationDetailsViewModel : BasePopupViewModel<StockLocationShell>, IAlignedPopup
{
    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;
    
    [ObservableProperty] private StockWarehouseModel _warehouses;
    [ObservableProperty] private StockWarehouseShell _selectedWarehouse;
    [ObservableProperty] private StockAreaModel _areas;
    [ObservableProperty] private StockAreaShell _selectedArea;
    [ObservableProperty] private StockLocationShell _location;
    
    /// <summary>
    /// Set only inside OnLocationChanged, so that property changes made while loading a location
    /// are not copied back into it as edits.
    /// </summary>
    private bool bChanging = false;
    
    [RelayCommand]
    private async Task Cancel()
    {
        Close(null);
    }
    [RelayCommand]
    private async Task Ok()
    {
        Close(Location);
    }

    [ObservableProperty]
    private IEnumerable<EnumDescription> _frequencies = EnumUtils.ToDescriptions(typeof(StockTakeFrequency));

    [ObservableProperty]
    private StockTakeFrequency _frequency;

    [ObservableProperty]
    private DateTime _nextStockTake;
    

    partial void OnSelectedWarehouseChanged(StockWarehouseShell value)
    {
        if (bChanging) return;
        if (Location is not null)
            Location.WarehouseID = value?.ID ?? Guid.Empty;
        // Narrows the area choices to the chosen warehouse. This step is skipped while a location
        // loads, so the area list then holds every area.
        Areas?.Search(area => area.WarehouseID == value?.ID);
    }

    partial void OnSelectedAreaChanged(StockAreaShell value)
    {
        if (bChanging) return;
        if (Location is not null)
            Location.AreaID = value?.ID ?? Guid.Empty;
    }

    partial void OnLocationChanged(StockLocationShell value)
    {
        bChanging = true;
        // A null location falls back to Unknown and DateTime.MinValue so the bound controls still
        // get values.
        Frequency = value?.StocktakeFrequency ?? StockTakeFrequency.Unknown;
        NextStockTake = value?.NextStocktake ?? DateTime.MinValue;
        // The ??= builds each model only on the first location. Later assignments reuse it, and
        // Refresh(false) reloads its items.
        Warehouses ??= new StockWarehouseModel(ViewModelBase.DataAccess, () => new Filter<StockWarehouse>().All());
        Warehouses.Refresh(false);
        SelectedWarehouse = Warehouses.Items.FirstOrDefault(x => x.ID == value?.WarehouseID);
        Areas ??= new StockAreaModel(ViewModelBase.DataAccess, () => new Filter<StockArea>().All());
        Areas.Refresh(false);
        SelectedArea = Areas.Items.FirstOrDefault(x => x.ID == value?.AreaID);
        bChanging = false;
    }

    partial void OnFrequencyChanged(StockTakeFrequency value)
    {
        if (bChanging || Location is null) return;
        Location.StocktakeFrequency = value;
        // Reads the date back from Location so the view shows what the shell now holds after the
        // frequency change. The NextStockTake change this raises then writes that same value back
        // through OnNextStockTakeChanged.
        NextStockTake = Location.NextStocktake;
    }

    partial void OnNextStockTakeChanged(DateTime value)
    {
        if (bChanging || Location is null) return;
        Location.NextStocktake = value;
    }
}
