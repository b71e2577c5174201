/*
 * Avalonia view control for the picking lists module, tied to WarehousePickingListsViewModel
 * through its generic base; its constructor just runs InitializeComponent to build the controls
 * declared in markup.
 */
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia;

/// <summary>
/// Interaction logic for WarehousePickingListsView.xaml
/// </summary>
public partial class WarehousePickingListsView : ModuleViewControl<WarehousePickingListsViewModel>
{
    public WarehousePickingListsView()
    {
        InitializeComponent();
    }
}
