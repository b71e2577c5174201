/*
 * Avalonia user control whose code-behind only builds its layout from XAML markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class PurchaseOrdersView : UserControl
{
    private PurchaseOrdersViewModel ViewModel;

    public PurchaseOrdersView()
    {
        InitializeComponent();
    }
}
