/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class WarehouseTransferView : UserControl
{
    public WarehouseTransferView()
    {
        // Without this call the control shows nothing from its AXAML file.
        InitializeComponent();
    }
}
