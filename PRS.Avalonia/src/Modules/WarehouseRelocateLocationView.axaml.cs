/*
 * Code-behind for an Avalonia user control whose content comes entirely from its paired XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using ObmeLor.Avalonia;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules;

public partial class WarehouseRelocateLocationView : UserControl
{

    public WarehouseRelocateLocationView()
    {
        // Loads that markup, so named child controls exist only after this call returns.
        this.InitializeComponent();
    }
}
