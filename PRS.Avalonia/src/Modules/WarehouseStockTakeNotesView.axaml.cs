/*
 * Avalonia user control whose constructor loads its XAML-declared layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class WarehouseStockTakeNotesView : UserControl
{
    public WarehouseStockTakeNotesView()
    {
        InitializeComponent();
    }
}
