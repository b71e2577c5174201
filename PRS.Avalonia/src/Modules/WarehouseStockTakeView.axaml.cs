/*
 * User control whose layout lives in its paired XAML markup, loaded on construction.
 */
using Avalonia.Markup.Xaml;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeView : UserControl
{
    public WarehouseStockTakeView()
    {
        // Builds the child controls from the markup, so it must run first.
        InitializeComponent();
    }
}
