
/*
 * Avalonia user control whose content comes entirely from its paired XAML markup.
 */
namespace PRS.Avalonia.Modules;

using global::Avalonia.Controls;

public partial class ProductDetailsView : UserControl
{
    public ProductDetailsView()
    {
        // Loads the markup; without this call the control stays empty.
        InitializeComponent();
    }
}
