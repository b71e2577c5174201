/*
 * Builds the factory menu with three entries. The scanner entry runs a local callback. The design
 * list and packet list entries each open by view model type.
 */
using Avalonia.Threading;

using CommunityToolkit.Mvvm.ComponentModel;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;

using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class ManufacturingViewModel : ModuleViewModel
{
    public override string Title => "Factory";

    [ObservableProperty] private AvaloniaModuleCollection? _modules;

    public ManufacturingViewModel()
    {
        Modules = new AvaloniaModuleCollection();

        Modules.Add("Scanner",
            "Identify Designs or Packets from a barcode",
            Images.barcode,
            Scanner_Tapped);

        Modules.Add<ManufacturingDesignListViewModel>("Design List",
            "View Design Details",
            Images.drawing);

        Modules.Add<ManufacturingPacketListViewModel>("Packet List",
            "View Packet Details",
            Images.map);
    }

    private void Scanner_Tapped()
    {
        // The two mode flags are combined so a scan can match either a setout or a manufacturing
        // packet.
        Navigation.Navigate<ScannerViewModel>(model => { model.Mode = ScannerMode.Setout | ScannerMode.ManufacturingPacket; });
    }
}
