/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class StockLocationDetailsView : UserControl
{
    public StockLocationDetailsView()
    {
        InitializeComponent();
    }
}
