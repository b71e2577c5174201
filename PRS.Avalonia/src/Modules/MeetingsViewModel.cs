/*
 * Meetings module view model that keeps a MeetingModel restricted to assignments of the current
 * user, reloads it on each refresh, and opens the meeting editor for a clicked shell.
 */
using System;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;


using ObmeLor.Avalonia;
using ObmeLor.Core;

using Selnoto.Classes;

namespace PRS.Avalonia.Modules;

public partial class MeetingsViewModel : ModuleViewModel
{
    [ObservableProperty]
    private MeetingModel _meetings;

    public MeetingsViewModel() : base()
    {
        // The filter is passed as a lambda, so Repositories.Me is read when the model calls it
        // rather than at construction.
        Meetings = new MeetingModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<Assignment>.Where(x => x.Employee.ID), Repositories.Me.ID));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Meetings.RefreshAsync(true);
        return TimeSpan.Zero;
    }

    [RelayCommand]
    private void MeetingClicked(MeetingShell shell)
    {
        Navigation.Navigate<MeetingEditViewModel>((x) =>
        {
            x.Shell = shell;
        });
    }

    public override string Title => "Meetings";
}
