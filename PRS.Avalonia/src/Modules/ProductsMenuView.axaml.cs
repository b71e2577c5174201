/*
 * Avalonia user control whose constructor loads its layout through InitializeComponent.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules
{
    public partial class ProductsMenuView : UserControl
    {
        public ProductsMenuView()
        {
            InitializeComponent();
        }
    }
}
