/*
 * Builds the equipment menu as a collection of four modules. Three entries open their view model
 * by type. The scanner entry instead calls Scanner_Tapped, which navigates to the scanner and puts
 * it in equipment mode.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using Selnoto.Classes;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class EquipmentModuleViewModel : ModuleViewModel
{
    public EquipmentModuleViewModel()
    {
        Modules = new AvaloniaModuleCollection();
        Modules.Add("Equipment Scanner", "Identify Equipment from a barcode", Images.barcode,
            Scanner_Tapped);
        Modules.Add<EquipmentListViewModel>("Equipment List", "View Equipment Details", Images.drill);
        Modules.Add<EquipmentMapsViewModel>("Live Maps", "See Instant Equipment Locations", Images.map);
        Modules.Add<DigitalKeyListViewModel>("Digital Keys", "Manage Digital Key Library", Images.key);
    }

    public override string Title => "Equipment";

    [ObservableProperty] private AvaloniaModuleCollection _modules;

    private void Scanner_Tapped()
    {
        // The setup callback receives the new scanner view model and sets its mode before it is
        // shown.
        Navigation.Navigate<ScannerViewModel>(model =>
        {
            model.Mode = ScannerMode.Equipment;
        });
    }
}
