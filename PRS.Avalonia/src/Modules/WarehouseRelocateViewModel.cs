/*
 * Lets the user narrow a list of stock locations by warehouse and area, then open one location to
 * relocate its stock. The warehouse and area commands each open a selection dialog and copy the
 * chosen record into the view model's own Warehouse or Area object, or clear it when none comes
 * back. They then rebuild the combined filter and reload the list. A Guid.Empty ID means that
 * dimension is not restricted.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

/// <summary>
/// View model for relocating stock between locations.
/// </summary>
public partial class WarehouseRelocateViewModel : ModuleViewModel
{
    [ObservableProperty]
    private Selnoto.Classes.StockWarehouse _warehouse;
    
    [ObservableProperty]
    private Selnoto.Classes.StockArea _area;
    
    [ObservableProperty]
    private StockLocationModel _stockLocations;
    
    /// <summary>
    /// The title of the module.
    /// </summary>
    public override string Title => "Relocate Stock";
    public WarehouseRelocateViewModel()
    {
        // The list starts unfiltered, showing every stock location, until a warehouse or area is
        // chosen.
        StockLocations = new StockLocationModel(DataAccess, () => Filter.All<Selnoto.Classes.StockLocation>(), null);
        Warehouse = new Selnoto.Classes.StockWarehouse();
        Area = new Selnoto.Classes.StockArea();
    }
    protected override async Task<TimeSpan> OnRefresh()
    {
        await StockLocations.RefreshAsync(true);
        return TimeSpan.Zero;
    }
    private async Task FilterStockLocations()
    {
        // Each part defaults to all locations, so an empty ID adds no condition; e.g. a chosen
        // warehouse with an empty area gives that warehouse's locations in any area.
        Filter<Selnoto.Classes.StockLocation> WarehouseFilter = Filter.All<Selnoto.Classes.StockLocation>();
        if (Warehouse.ID != Guid.Empty)
        {
            WarehouseFilter = Filter<Selnoto.Classes.StockLocation>.Where(x => x.Warehouse.ID).IsEqualTo(Warehouse.ID);
        }
        
        Filter<Selnoto.Classes.StockLocation> AreaFilter = Filter.All<Selnoto.Classes.StockLocation>();
        if (Area.ID != Guid.Empty)
        {
            AreaFilter = Filter<Selnoto.Classes.StockLocation>.Where(x => x.Area.ID).IsEqualTo(Area.ID);
        }

        // The lambda captures the two filters built here, so later refreshes reuse them until the
        // next selection rebuilds them.
        StockLocations.Filter = () => WarehouseFilter.And(AreaFilter);
        await StockLocations.RefreshAsync(true);
    }

    [RelayCommand]
    private async Task SelectWarehouse()
    {
        if(await SelectionViewModel.SelectWarehouse(model =>
           {
               // This extra button only closes the dialog without picking a record.
               model.Buttons.Add(new SelectionViewButton()
               {
                   Text = "All Warehouses",
                   Command = new RelayCommand(() =>
                   {
                       model.Close();
                   })
               });
           }) is {} warehouse)
        {
            
            // The Warehouse property keeps the same object; the selection is copied into it field
            // by field.
            Warehouse.Code = warehouse.Code;
            Warehouse.ID = warehouse.ID;
            Warehouse.Description = warehouse.Description;
        }
        else
        {
            // Setting ID to Guid.Empty is what makes FilterStockLocations drop the warehouse
            // condition.
            Warehouse.Code = "";
            Warehouse.ID = Guid.Empty;
            Warehouse.Description = "";
        }
        
        await FilterStockLocations();
    }

    [RelayCommand]
    private async Task SelectArea()
    {
        if(await SelectionViewModel.SelectArea(model =>
           {
               model.Buttons.Add(new SelectionViewButton()
               {
                   Text = "All Areas",
                   Command = new RelayCommand(() =>
                   {
                       model.Close();
                   }) 
               });
           }) is {} area)
        {
            
            // Only ID and Code are copied for an area; ID alone drives the filter.
            Area.ID = area.ID;
            Area.Code = area.Code;
        }
        else
        {
            Area.ID = Guid.Empty;
            Area.Code = string.Empty;
        }

        await FilterStockLocations();
    }

    [RelayCommand]
    private void SelectLocation(StockLocationShell location)
    {
        Navigation.Navigate<WarehouseRelocateLocationViewModel>(vm =>
        {
            vm.StockLocation = location;
            // This callback lets the detail view reload this list with the current filter after it
            // changes stock.
            vm.RefreshStockLocation = async () =>
            {
                await StockLocations.RefreshAsync(true);
            };
        });
    }
}
