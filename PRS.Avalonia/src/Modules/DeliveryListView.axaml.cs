/*
 * Avalonia user control whose layout comes from its paired markup.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class DeliveryListView : UserControl
{
    public DeliveryListView()
    {
        // Loads that markup; named child controls exist only after this.
        InitializeComponent();
    }
}
