/*
 * Edits a single leave request held in a LeaveRequestShell. A save item on the primary menu saves
 * it and goes back. SelectType sets its type from a leave activity. FillForm opens the request's
 * first attached digital form. SelectType returns early when Shell is null, while Save and
 * FillForm use Shell directly.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRS.Avalonia.Components;
using ObmeLor.Avalonia.Components;
using PRS.Avalonia.DigitalForms;

namespace PRS.Avalonia.Modules.MyHR;

internal partial class MyHRLeaveRequestsEditViewModel : ModuleViewModel
{
    public override string Title => "Leave Request";

    [ObservableProperty]
    private LeaveRequestShell? _shell;


    public MyHRLeaveRequestsEditViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.save, Save));
    }
    
    private async Task<bool> Save()
    {
        // The save completes before navigation leaves the screen.
        await Shell.SaveAsync("Leave Request saved on Mobile Device");
        Navigation.Back();
        return true;
    }
    
    [RelayCommand]
    private async Task SelectType()
    {
        if (Shell == null) return;
        // Only activities whose IsLeave is true are offered, and a null selection leaves the type
        // unchanged.
        var selection = await SelectionViewModel.SelectActivity(shell => shell.IsLeave);
        if (selection == null) return;
        // The ID and description are set together so the shown type matches the stored one.
        Shell.TypeID = selection.ID;
        Shell.TypeDescription = selection.Description;
    }

    [RelayCommand]
    private void FillForm()
    {
        // The filter matches forms whose parent ID equals this request's entity ID.
        var viewmodel = new LeaveRequestFormModel(DataAccess, () => FilterBuilder.IsEqualTo<LeaveRequestForm, Guid>(Filter<LeaveRequestForm>.Where(x => x.Parent.ID), Shell!.Entity.ID));
        // Forms are loaded before First() is taken; with no attached form there is nothing to edit,
        // so the command does nothing.
        viewmodel.Refresh(true);
        if (!viewmodel.Any()) return;

        DigitalFormsHostViewModel<LeaveRequestFormModel, LeaveRequestFormShell, LeaveRequest, LeaveRequestLink, LeaveRequestForm>
            .EditForm(viewmodel, viewmodel.First(), Shell!.Entity)
            ;
    }
}
