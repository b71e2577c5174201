/*
 * Drives a kanban-style task list. Items come from the repository held in Model, and only those
 * whose status matches the current tab pass FilterShell. Changing tabs clears the selection and
 * hides the selection menu. Clicking a card or the add button opens the task editor. The selection
 * context menu is rebuilt each time it opens, so its entries reflect the current selection.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public partial class MyTasksViewModel : ModuleViewModel
{
    /// <summary>
    /// Title returns TasksTitle, the editable field below.
    /// </summary>
    public override string Title => TasksTitle;
    
    [ObservableProperty] private string _tasksTitle = "My Tasks";

    [ObservableProperty] private ICoreRepository _model;

    [ObservableProperty] private bool _selectionMenuVisible;
    
    [ObservableProperty] private KanbanStatus _status;

    [ObservableProperty] private int _selectedTab;

    [ObservableProperty] private double _scrollOffset;
    
    public MyTasksViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.plus, AddTask));
    }

    public bool FilterShell(IShell shell)
    {
        // Shells that are not kanban shells are rejected, so they never appear on any tab.
        if (shell is not IKanbanShell kanbanShell) return false;

        return kanbanShell.Status == Status;
    }


    [RelayCommand]
    private void TabChanged(KanbanStatus status)
    {
        Status = status;
        // Clears the selection so that items chosen on the previous tab, which the filter now
        // hides, do not stay selected.
        Model?.SelectNone();
        SelectionMenuVisible = false;
    }

    private Task<bool> AddTask()
    {
        // The new item gets the current user and today's date before being handed to the editor.
        var newTask = Model.CreateItem() as IKanbanShell;
        newTask.EmployeeID = Repositories.Me.ID;
        newTask.DueDate = DateTime.Today;
        
        Navigation.Navigate<TaskEditViewModel>(
            model => model.Shell = newTask);
        return Task.FromResult(true);
    }

    [RelayCommand]
    private void KanbanClicked(IKanbanShell shell)
    {
        Navigation.Navigate<TaskEditViewModel>(model =>
        {
            model.Shell = shell;
        });
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // Passes true to the repository's refresh and reports a zero TimeSpan back to the base
        // class.
        await Model.RefreshAsync(true);
        return TimeSpan.Zero;
    }
    
    [RelayCommand]
    private void SelectionMenu(Control? control)
    {
        // A null Model counts as no selection, so only Select All and Select None are offered.
        var isSelected = Model?.SelectedItems.OfType<IShell>().Any() ?? false;
        var contextMenu = new ContextMenu();
        
        // Task actions and a separator go above the selection entries only when at least one shell
        // is selected.
        if (isSelected)
        {
            AvaloniaMenuItem.LoadMenuItems(
                [
                    new CoreMenuItem<IImage>("Reassign Task", null, ReassignTask),
                    new CoreMenuItem<IImage>("Change Status", null, ChangeStatus),
                    new CoreMenuSeparator()
                ],
                contextMenu.Items);
        }
        
        AvaloniaMenuItem.LoadMenuItems(

            [
                new CoreMenuItem<IImage>("Select All", null, SelectAll),
                new CoreMenuItem<IImage>("Select None", null, SelectNone)
            ],
            contextMenu.Items
        );
        contextMenu.Open(control);
    }

    private async Task<bool> ChangeStatus()
    {
        await MessageDialog.ShowMessage("Unimplemented");
        return true;
    }

    private async Task<bool> ReassignTask()
    {
        await MessageDialog.ShowMessage("Unimplemented");
        return true;
    }
    
    private Task<bool> SelectNone()
    {
        Model?.SelectNone();
        return Task.FromResult(true);
    }
    
    private Task<bool> SelectAll()
    {
        Model?.SelectAll();
        return Task.FromResult(true);
    }
}
