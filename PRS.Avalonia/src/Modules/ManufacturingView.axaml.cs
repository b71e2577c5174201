/*
 * Code-behind for the factory view; it only loads its markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class ManufacturingView : UserControl
{
    public ManufacturingView()
    {
        InitializeComponent();
    }
}
