/*
 * A view model that moves one stock location into a different stock area. Refresh loads the area
 * list, SelectArea marks the user's pick, and ConfirmRelocate copies that area onto the location,
 * saves it, runs the optional RefreshStockLocation callback and navigates back. StockLocation is
 * never assigned here, and confirming without it only navigates back.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class WarehouseRelocateLocationViewModel : ModuleViewModel
{
    [ObservableProperty]
    [NotNull]
    private StockAreaModel? _stockAreas;

    [ObservableProperty]
    private StockLocationShell? _stockLocation;

    [ObservableProperty]
    private StockAreaShell? _selectedArea;

    [ObservableProperty]
    private bool _isSaving = false;

    public override string Title => $"Move: {StockLocation?.Code} From:{StockLocation?.AreaCode} To:";

    public Func<Task>? RefreshStockLocation { get; set; }

    public WarehouseRelocateLocationViewModel()
    {
        StockAreas = new StockAreaModel(DataAccess, () => Filter.All<StockArea>(), null);
    }
    
    protected override async Task<TimeSpan> OnRefresh()
    {
        await StockAreas.RefreshAsync(true);
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void SelectArea(StockAreaShell area)
    {
        SelectedArea = area;
        
        // The flag is cleared on every listed area before it is set on the chosen one, so at most
        // one listed area stays marked.
        foreach (var stockArea in StockAreas.Items.ToList())
        {
            stockArea.IsSelected = false;
        }
        
        area.IsSelected = true;
    }
    
    [RelayCommand]
    private async Task ConfirmRelocate()
    {
        // A confirm made while a save is still running does nothing.
        if (IsSaving)
            return;

        if (StockLocation is null)
        {
            Navigation.Back();
            return;
        }

        if (SelectedArea is null)
        {
            await MessageDialog.ShowMessage("Please select an Area to move this Location to.");
            return;
        }
        
        var newAreaCode = SelectedArea.Code;
        var newAreaId = SelectedArea.ID;
        var newAreaDesc = SelectedArea.Description;

        IsSaving = true;
        try
        {
            StockLocation.AreaID = newAreaId;
            StockLocation.AreaCode = newAreaCode;
            StockLocation.AreaDescription = newAreaDesc;
            
            await StockLocation.SaveAsync("Relocated Location On Mobile Device");
        }
        catch (Exception e)
        {
            // The new area values are already assigned in memory, but the view stays open.
            await MessageDialog.ShowError(e);
            return;
        }
        finally
        {
            // This runs on both the success path and the error path, so the next confirm is not
            // blocked.
            IsSaving = false;
        }

        // The callback only runs after a successful save.
        if (RefreshStockLocation is not null)
            await RefreshStockLocation();

        Navigation.Back();
    }
}
