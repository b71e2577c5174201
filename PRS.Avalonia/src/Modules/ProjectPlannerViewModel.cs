/*
 * Drives a month-based planner of job stage bookings. JobStageModel loads stages through a filter
 * lambda that reads DateRange each time it runs, and any change to DateRange triggers a refresh.
 * Tapping a block opens its editor, holding a block or an empty day builds a context menu, and the
 * navigation commands move Date a month at a time.
 */
namespace PRS.Avalonia.Modules;

using global::Avalonia.Media;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Components;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Clients;
using ObmeLor.Core;

public partial class ProjectPlannerViewModel : ModuleViewModel
{
    [ObservableProperty] private DateTime _date;
    [ObservableProperty] private JobStageModel _model;
    [ObservableProperty] private (DateTime, DateTime) _dateRange;
    
    public override string Title => "Project Planner";

    public ProjectPlannerViewModel()
    {
        // Date starts on the first day of the current month, and the month shifts keep it on day
        // 1.
        var now = DateTime.Today;
        Date = new DateTime(now.Year, now.Month, 1);
        Model = new JobStageModel(DataAccess,
            () => 
                Filter<JobStage>.Where(x => x.StartDate)
                    .IsLessThanOrEqualTo(DateRange.Item2)
                    .And(x => x.EndDate)
                    .IsGreaterThanOrEqualTo(DateRange.Item1), null);
    }

    public async Task BlockClicked(JobStageShell jobStage)
    {
        await OpenJobStageClick(jobStage);
    }
    
    public void BlockHeld(JobStageShell jobStage, CoreMenu<IImage> menu)
    {
        menu.AddItem("View Booking", () => OpenJobStageClick(jobStage));
        // Delete is offered only when the user may delete job stages.
        if (Security.CanDelete<JobStage>())
            menu.AddItem("Delete Booking", () => DeleteJobStageClick(jobStage));
    }

    private async Task<bool> OpenJobStageClick(JobStageShell shell)
    {
        Navigation.Navigate<JobStageEditViewModel>(x => x.Shell = shell);
        return true;
    }

    private async Task<bool> DeleteJobStageClick(JobStageShell shell)
    {
        // Cancelling returns false and deletes nothing. The server delete runs first, so if it
        // throws, the item stays in the model.
        if (!await MessageDialog.ShowYesCancel("Are you sure you wish to delete this booking?")) return false;
        await Client.DeleteAsync(shell.Entity, "Deleted on Mobile Device");
        Model.DeleteItem(shell);
        return true;
    }

    public void EmptyBlockClicked(DateTime date)
    {
    }
    
    public void EmptyBlockHeld(DateTime date, CoreMenu<IImage> menu)
    {
        menu.AddItem("New Booking", () => NewJobStage(date));
    }

    public async Task<bool> NewJobStage(DateTime date)
    {
        var job = await SelectionViewModel.SelectJob(null);
        // Dismissing the job picker creates no booking.
        if (job is null) return false;
        var jobStage = Model.CreateItem();
        jobStage.Name = "New Booking";
        // The new booking starts and ends on the held day.
        jobStage.StartDate = date;
        jobStage.EndDate = date;
        jobStage.JobID = job.ID;
        jobStage.JobName = job.Name;
        jobStage.JobNumber = job.JobNumber;
        Navigation.Navigate<JobStageEditViewModel>(x => x.Shell = jobStage);
        return true;
    }

    [RelayCommand]
    private void PreviousDay()
    {
        Date = Date.AddMonths(-1);
    }
    
    [RelayCommand]
    private async Task SelectDay()
    {
        var value = await Navigation.Popup<ObmeLor.Avalonia.Components.DateSelector.DateSelectorViewModel, DateTime?>(x => x.Date = Date, true);
        // A null result leaves Date unchanged, and DateTime.MinValue is taken as today.
        if (value is not null) Date = value.Value == DateTime.MinValue ? DateTime.Today : value.Value;
    }

    [RelayCommand]
    private void NextDay()
    {
        Date = Date.AddMonths(1);
    }

    partial void OnDateRangeChanged((DateTime, DateTime) value)
    {
        MessageDialog.ErrorIfFail(Model.RefreshAsync(true));
    }
}
