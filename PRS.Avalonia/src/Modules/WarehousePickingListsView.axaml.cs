/*
 * Defines an Avalonia user control whose constructor builds its markup-defined content.
 */
using Avalonia.Controls;

namespace PRS.Avalonia.Modules;

public partial class WarehousePickingListsView : UserControl
{
    public WarehousePickingListsView()
    {
        this.InitializeComponent();
    }
}
