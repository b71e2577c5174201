/*
 * Builds the warehousing menu as a module collection whose entries open the receive, transfer,
 * relocate, stock take, picking list and quick pick screens. Stock Take reuses the location
 * selection screen, configured through a callback.
 */
using ObmeLor.Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class WarehouseModuleViewModel: ModuleViewModel
{
    [ObservableProperty] private ObmeLor.Avalonia.Components.AvaloniaModuleCollection _modules;

    public WarehouseModuleViewModel()
    {
        Modules = new ObmeLor.Avalonia.Components.AvaloniaModuleCollection();
        Modules.Add<WarehouseReceiveViewModel>("Receive Stock", "Receive Consignment or Purchase Order Items into Stock", Images.stock_receive);
        Modules.Add<WarehouseTransferViewModel>("Transfer Stock", "Transfer Stock between locations or jobs", Images.stock_transfer);
        Modules.Add<WarehouseRelocateViewModel>("Rearrange Locations", "Shift a Location to different Area", Images.stock_relocate);
        // The callback sets the selection screen's title, asks it to show stock take info, and
        // routes the chosen location onward.
        Modules.Add<StockLocationSelectionViewModel>("Stock Take", "Perform a Stock Take on a Location", Images.stock_stocktake, model =>
        {
            model.Options.Title = "Select Location for Stock Take";
            model.Options.DisplayStockTakeInfo = true;
            model.OnLocationSelected = shell =>
            {
                // A null shell means no location was chosen, so navigation returns to the previous
                // screen.
                if (shell == null)
                {
                    ObmeLor.Avalonia.Navigation.Back();
                    return;
                }
                ObmeLor.Avalonia.Navigation.Navigate<WarehouseStockTakeViewModel>(m =>
                {
                    m.Location = shell;
                });
            };
        });
        Modules.Add<WarehousePickingListsViewModel>("Picking Lists", "Fulfil Picking Lists for this Job", Images.trolley);
        Modules.Add<WarehouseQuickPickViewModel>("Quick Pick", "Create a Quick Picking List", Images.barcode);
        
    }
    private void Scanner_Tapped()
    {
        ObmeLor.Avalonia.Navigation.Navigate<ScannerViewModel>(model =>
        {
            // Combining both flags lets the scanner accept either product or location codes.
            model.Mode = ScannerMode.Product | ScannerMode.Location;
        });
    }

    public override string Title { get => "Warehousing"; }
}
