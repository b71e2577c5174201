/*
 * Sets up the Delivery module page. The view only loads its markup. The view model, registered
 * under the "Delivery" route, fills a module collection with three tiles. Two tiles are tied to
 * view model types. The scanner tile instead calls a local handler that navigates to the scanner
 * view model with its mode already set.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;
using BRIVOTO.Avalonia.Components;
using PRS.Avalonia.Modules;
using PRS.Avalonia.Components;


namespace BRIVOTO.Avalonia.Modules;

public partial class DeliveryModuleView : UserControl
{
    public DeliveryModuleView()
    {
        InitializeComponent();
    }
}

[ViewItem<ObservableObject>(Route = "Delivery")]
public partial class DeliveryModuleViewModel: ModuleViewModel
{
    [ObservableProperty] private AvaloniaModuleCollection _modules;
    
    public DeliveryModuleViewModel()
    {
        Modules = new AvaloniaModuleCollection();
        // This tile takes a callback instead of a view model type, so the handler can set the
        // scanner's Mode while navigating.
        Modules.Add("Delivery Scanner", 
            "Identify Delivery by barcode",
            Images.barcode, Scanner_Tapped);
        Modules.Add<DeliveryListViewModel>("Delivery List", 
            "View open or completed Deliveries", 
            Images.delivery);
        Modules.Add<DeliveryMapsViewModel>("Live Maps", 
            "View Deliveries live", 
            Images.map);

    }

    public override string Title => "Deliveries";

    private void Scanner_Tapped()
    {
        Navigation.Navigate<ScannerViewModel>(model => model.Mode = ScannerMode.Delivery);
    }
}
