/*
 * Adds members to partial declarations of the picking-lists view and its view model: the
 * picking-list collection and a command that receives the list to edit.
 */
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class SitePickingListsView
{
    
}

public partial class SitePickingListsViewModel
{

    public IRelayCommand<PickingListShell>? EditPickingListCommand { get; }
    
    public PickingListModel? PickingLists { get; set; }
}
