/*
 * Code-behind for an Avalonia user control defined by its paired markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeHoldingsView : UserControl
{
    public WarehouseStockTakeHoldingsView()
    {
        // Builds the controls declared in that markup.
        InitializeComponent();
    }
}
