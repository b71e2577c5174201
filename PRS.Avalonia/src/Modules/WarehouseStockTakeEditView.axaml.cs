/*
 * Avalonia user control whose layout and behaviour come entirely from its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeEditView : UserControl
{
    public WarehouseStockTakeEditView()
    {
        // Builds the control tree from the XAML, so named child controls exist only afterwards.
        InitializeComponent();
    }
}
