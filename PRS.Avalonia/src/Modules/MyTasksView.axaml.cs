/*
 * Code-behind for a task list view: it caches its data context as the view model, lets the list
 * view filter shells through it, and passes tab selections carrying a status tag to its
 * tab-changed command.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Components.ListView;

namespace PRS.Avalonia.Modules;

public partial class MyTasksView : UserControl
{
    private MyTasksViewModel ViewModel;
    
    public MyTasksView()
    {
        InitializeComponent();
    }
    
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        
        // Null whenever the new context isn't a MyTasksViewModel.
        ViewModel = DataContext as MyTasksViewModel;
    }

    private bool PrsListView_FilterShell(IShell shell)
    {
        // With no view model every shell passes.
        return ViewModel?.FilterShell(shell) ?? true;
    }
    
    private void TabStrip_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Selections made before a view model arrives are ignored.
        if (_tabList == null || ViewModel == null)
            return;

        if (_tabList.SelectedItem is TabStripItem selectedItem)
        {
            // Tabs without a KanbanStatus tag run no command.
            if (selectedItem.Tag is KanbanStatus status)
            {
                ViewModel.TabChangedCommand?.Execute(status);
            }
        }
    }
}
