/*
 * Code-behind for the warehouse module user control; it only loads its XAML.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class WarehouseModuleView : UserControl
{
    public WarehouseModuleView()
    {
        InitializeComponent();
    }
}
