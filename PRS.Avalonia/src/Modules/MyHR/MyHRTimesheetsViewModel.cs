/*
 * Lists the timesheets belonging to the current employee. The model is given a filter restricting
 * Employee.ID to Repositories.Me.ID, and every module refresh reloads it with force.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.ComponentModel;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

using PRS.Avalonia.Components;


namespace PRS.Avalonia.Modules.MyHR;

public partial class MyHRTimesheetsViewModel : ModuleViewModel
{
    public override string Title => "Timesheets";

    [ObservableProperty] private TimeSheetModel _timesheets;

    public MyHRTimesheetsViewModel() : base()
    {
        // The filter is supplied as a lambda rather than a built filter value.
        Timesheets = new TimeSheetModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<TimeSheet>.Where(x => x.Employee.ID), Repositories.Me.ID));
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        await Timesheets.RefreshAsync(true);
        return TimeSpan.Zero;
    }
}
