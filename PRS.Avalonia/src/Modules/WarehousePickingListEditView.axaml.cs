/*
 * Avalonia user control whose constructor only loads its markup-defined layout through
 * InitializeComponent.
 */
using Avalonia.Controls;
using PRS.Avalonia.Components.ListView;


namespace PRS.Avalonia.Modules;

public partial class WarehousePickingListEditView : UserControl
{
    public WarehousePickingListEditView()
    {
        InitializeComponent();
    }
}
