/*
 * Code-behind for an Avalonia user control whose layout comes from markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class ManufacturingDesignDetailsView : UserControl
{
    public ManufacturingDesignDetailsView()
    {
        // Builds the markup-defined children; named controls are unavailable before this.
        InitializeComponent();
    }
}
