/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class SelectProductView: UserControl
{
    public SelectProductView()
    {
        InitializeComponent();
    }
}
