/*
 * Code-behind that only builds the control from its XAML markup through InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PRS.Avalonia.Components;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeDocumentsView : UserControl
{
    public WarehouseStockTakeDocumentsView()
    {
        InitializeComponent();
    }
}
