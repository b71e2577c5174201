using PRSClasses.Products;

namespace PRS.Avalonia.Modules;

using Avalonia.Controls;
using PRSClasses.Products.StockLine;

public partial class ProductDetailsView : UserControl
{
    public ProductDetailsView()
    {
        // Loads the markup layout; named controls are null before this runs.
        InitializeComponent();
    }
}
