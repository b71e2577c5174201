/*
 * Edits one job stage booking held in a JobStageShell and shows the save menu item only for a new
 * or changed record. Assigning Shell subscribes to its property changes, which run Changed to
 * update the title, edit rights and save visibility. The job and type pickers copy the chosen
 * record's fields into the shell and are enabled only while CanEdit is true.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Configuration;
using ObmeLor.Core;
using Avalonia.Media;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

internal partial class JobStageEditViewModel : ModuleViewModel
{
    public override string Title => "Booking Details";
        
    [ObservableProperty]
    private JobStageShell _shell;

    [ObservableProperty]
    private bool _canEdit;
            
    /// <summary>
    /// Changed ignores notifications while this is false.
    /// </summary>
    private bool _observing = true;
    
    private AvaloniaMenuItem SaveButton;

    public JobStageEditViewModel() : base()
    {
        // Stays hidden until UpdateEnabled finds a new or changed shell.
        SaveButton = new AvaloniaMenuItem(Images.save, Save) { IsVisible = false };
        PrimaryMenu.Add(SaveButton);
    }
        
    protected override async Task<TimeSpan> OnRefresh()
    {
        // Runs on the UI thread because UpdateEnabled sets bound properties and the menu item's
        // visibility.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            UpdateEnabled();
        });
        return TimeSpan.Zero;
    }

    private void UpdateEnabled()
    {
        CanEdit = Security.CanEdit<JobStage>();
        // An empty ID marks an unsaved booking, so save stays visible for it even before any edit.
        SaveButton.IsVisible = Shell.ID == Guid.Empty || Shell.IsChanged();
    }

    public override bool OnBackButtonPressed()
    {
        return ConfirmChanges(Shell);
    }

    public void Changed()
    {
        if (_observing == false)
            return;
        UpdateTitle(Shell.ID == Guid.Empty ? "New Booking" : "Booking for Job " + Shell.JobNumber);
        UpdateEnabled();
    }

    private async Task<bool> Save()
    {
        await Shell.SaveAsync("Saved on Mobile Device");
        // Navigation only happens after SaveAsync completes, so if the save throws, the page stays
        // open.
        Navigation.Back();
        return true;
    }

    [RelayCommand(CanExecute=nameof(CanEdit))]
    private async Task SelectJob()
    {
        var job = await SelectionViewModel.SelectJob(null);
        // Null means the picker was cancelled, and the shell is left as it was.
        if (job == null)
            return;
        Shell.JobID = job.ID;
        Shell.JobNumber = job.JobNumber;
        Shell.JobName = job.Name;
    }
    
    [RelayCommand(CanExecute=nameof(CanEdit))]
    private async Task SelectType()
    {
        var type = await SelectionViewModel.SelectJobStageType(null);
        if (type == null)
            return;
        Shell.TypeID = type.ID;
        Shell.TypeCode = type.Code;
        Shell.TypeDescription = type.Description;
        Shell.TypeColour = type.Colour;
    } 
    
    partial void OnShellChanged(JobStageShell value)
    {
        // Every later property change on this shell reruns Changed.
        if (value != null)
            value.WhenAnyPropertyChanged().Subscribe(_ => Changed());
        Changed();
    }
    
    partial void OnCanEditChanged(bool value)
    {
        // Makes both picker commands re-read CanEdit, so they enable or disable as edit rights
        // change.
        SelectJobCommand.NotifyCanExecuteChanged();
        SelectTypeCommand.NotifyCanExecuteChanged();
    }
}
