/*
 * Drives a screen that shows assignments for a set of employees, either for one day or across a
 * month, and lets the user pick employees, move between dates, and create, open or delete
 * assignments. Saved settings are loaded in the constructor and written back whenever the
 * employees, date or view type change. The assignment model's filter reads ViewType, Date,
 * DateRange and EmployeeIDs each time it refreshes, so the partial change handlers below start a
 * refresh after those values change. _holdRefresh suppresses those refreshes while several values
 * are changed together. Creating an assignment picks an employee, then a time slot, then an
 * activity, and opens the edit view.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using DynamicData.Binding;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using PRS.Avalonia.Components;

namespace PRS.Avalonia.Modules;

public partial class AssignmentsViewModel : ModuleViewModel
{
    [ObservableProperty] private AssignmentsModuleSettings _settings;
    
    public override string Title => "Assignments";
    
    [ObservableProperty] private AssignmentModel _model;
    /// <summary>
    /// Yields items only while month view is active, so a view bound to this and one bound to
    /// DayItems never both show data; both are re-announced whenever Model.Items changes.
    /// </summary>
    public System.Collections.Generic.IEnumerable<AssignmentShell> MonthItems => ViewType == AssignmentsViewType.Month ? Model.Items: System.Array.Empty<AssignmentShell>();

    public System.Collections.Generic.IEnumerable<AssignmentShell> DayItems => ViewType == AssignmentsViewType.Day ? Model.Items : System.Array.Empty<AssignmentShell>();
    
    [ObservableProperty] private EmployeeModel _employeeModel;
    [ObservableProperty] private ActivityModel _activityModel;

    [ObservableProperty]
    private string _employeeName = "";
    
    [ObservableProperty]
    private EmployeeShell[] _employees = System.Array.Empty<EmployeeShell>();
    
    [ObservableProperty] private System.Guid[] _employeeIDs = System.Array.Empty<System.Guid>();

    [ObservableProperty] private System.DateTime _date;
    
    [ObservableProperty] private bool _showColumns;
    
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private AssignmentsViewType _viewType;
    [ObservableProperty] private (System.DateTime, System.DateTime) _dateRange;
    
    /// <summary>
    /// Roster items per employee ID, queried on first use by NewAssignment(date); nothing in this
    /// class removes entries, so later calls reuse the first query.
    /// </summary>
    private System.Collections.Generic.Dictionary<System.Guid, Selnoto.Classes.EmployeeRosterItem[]> _rosters = new ();

    [RelayCommand]
    private void SelectEmployees()
    {
        // The current Employees are preselected, and the result callback replaces Employees, which
        // runs OnEmployeesChanged and reloads assignments.
        SelectionViewModel.Execute<EmployeeShell>(model =>
        {
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
                {
                    Column = x => x.Code,
                    Width = GridLength.Auto,
                    Alignment = TextAlignment.Center
                })
                .Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
                {
                    Column = x => x.Name,
                    Width = GridLength.Star,
                    Alignment = TextAlignment.Left
                })
                .EndUpdate();
            model.SelectionPageMode = SelectionPageMode.MultiSelect;
            model.SelectedItems = Employees;
        }, args => EmployeeModel.Refresh(args.Force), employees => Employees = employees);
    }
    

    public AssignmentsViewModel()
    {
        Settings = LocalConfiguration.Load<AssignmentsModuleSettings>();
        // With no saved selection, the screen starts with the signed-in user.
        if (Settings.Employees == null || Settings.Employees.Length == 0)
        {
            Settings.Employees = new [] { Repositories.Me.ID };
        }
        // Setting the backing field skips OnDateChanged, whose settings save and refresh would run
        // before Model is assigned.
        _date = Settings.Date == DateTime.MinValue ? System.DateTime.Today : Settings.Date;
        // Going through the property runs OnViewTypeChanged to sync SelectedTab; Model is still
        // null here, so no refresh happens yet.
        ViewType = Settings.ViewType;
        UpdateTitle();
        // The filter is a lambda, so each refresh uses the view type, date and employees current
        // at that moment.
        Model = new AssignmentModel(DataAccess, () => GetDateFilter().And(x => x.Employee.ID).InList(EmployeeIDs));
        EmployeeModel = Repositories.Employees();
        ActivityModel = new ActivityModel(DataAccess, () => Filter<Selnoto.Classes.EmployeeActivity>.Where(x => x.Employee.ID).InList(EmployeeIDs));

        // Passing true also emits the current value, so both item lists are announced once at
        // subscription.
        Model.WhenValueChanged(x => x.Items, true)
            .Subscribe(x =>
            {
                OnPropertyChanged(nameof(DayItems));
                OnPropertyChanged(nameof(MonthItems));
            });
        
    }

    /// <summary>
    /// Day view matches the exact Date; any other view uses DateRange inclusively at both ends, so
    /// it depends on DateRange having been set.
    /// </summary>
    private Filter<Selnoto.Classes.Assignment> GetDateFilter()
    {
        switch (ViewType)
        {
            case AssignmentsViewType.Day:
                return Filter<Selnoto.Classes.Assignment>.Where(x => x.Date).IsEqualTo(Date);
            default:
                return Filter<Selnoto.Classes.Assignment>.Where(x => x.Date).IsGreaterThanOrEqualTo(DateRange.Item1)
                    .And(x => x.Date).IsLessThanOrEqualTo(DateRange.Item2);
        }
    }
    

    /// <summary>
    /// Employees are reloaded first, then the saved IDs are mapped back to shells on the UI thread;
    /// assigning Employees triggers OnEmployeesChanged, which reloads assignments.
    /// </summary>
    protected override async Task<TimeSpan> OnRefresh()
    {
        await EmployeeModel.RefreshAsync();
        Dispatcher.UIThread.Invoke(() =>
        {
            Employees = EmployeeModel
                .Where(x => Settings.Employees.Contains(x.ID))
                .ToArray();
        });
        return TimeSpan.Zero;
    }

    /// <summary>
    /// The chosen date as the title and the date button show it.
    /// </summary>
    public string DateText => Date.ToString(ViewType switch
    {
        AssignmentsViewType.Day => "dd MMMM yyyy",
        _ => "MMMM yyyy"
    });

    /// <summary>
    /// Pushes DateText to the base title and re-announces DateText, since it depends on both Date
    /// and ViewType.
    /// </summary>
    private void UpdateTitle()
    {
        UpdateTitle(DateText);
        OnPropertyChanged(nameof(DateText));
    }

    public void EmptyBlockClicked(TimeSpan start, TimeSpan end, Guid employeeID)
    {
    }

    /// <summary>
    /// In day view a held empty slot offers an assignment on the displayed Date for that slot's
    /// times and employee.
    /// </summary>
    public void EmptyBlockHeld(TimeSpan start, TimeSpan end, Guid employeeID, CoreMenu<IImage> menu)
    {
        menu.AddItem("New Assignment", async () => await NewAssignment(Date, start, end, employeeID));
    }
    
    /// <summary>
    /// Returns false when the activity popup yields nothing; otherwise returns true as soon as the
    /// edit view is requested, before anything is saved.
    /// </summary>
    public async Task<bool> NewAssignment(DateTime date, TimeSpan start, TimeSpan end, Guid employeeID)
    {
        // Select an activity
        var activity = (await SelectionViewModel.ExecutePopup<ActivityShell>(model =>
        {
            model.Columns.BeginUpdate()
                .Add(new AvaloniaDataGridTextColumn<ActivityShell>()
                {
                    Column = x => x.Code,
                    Alignment = TextAlignment.Center,
                    Width = GridLength.Auto
                })
                .Add(new AvaloniaDataGridTextColumn<ActivityShell>()
                {
                    Column = x => x.Description,
                    Alignment = TextAlignment.Left,
                    Width = GridLength.Star
                })
                .EndUpdate();
        }, args =>
        {
            ActivityModel.Refresh(args.Force);
            // Leave activities are excluded from the choice.
            ActivityModel.Search(x => x is { IsLeave: false });
            return ActivityModel;
        }))?.FirstOrDefault();

        if (activity == null)
            return false;

        var assignment = Model.CreateItem();

        assignment.Date = date;
        assignment.Title = "New Assignment";

        assignment.BookedStart = start;
        assignment.BookedFinish = end;
        // Duration is derived from the slot, e.g. 09:00 to 10:30 gives 1:30.
        assignment.BookedDuration = end - start;
        assignment.EmployeeID = employeeID;
        assignment.ActivityID = activity.ID;

        assignment.ActivityColor = activity.Color;
        assignment.ActivityCode = activity.Code;
        assignment.ActivityDescription = activity.Description;

        Navigation.Navigate<AssignmentEditViewModel>(x => x.Shell = assignment);

        return true;
    }

    /// <summary>
    /// Chooses an employee, then a time: directly after the latest-ending assignment already loaded
    /// for that date, or else from the employee's roster.
    /// </summary>
    public async Task<bool> NewAssignment(DateTime date)
    {
        if (Employees.Length == 0)
        {
            await MessageDialog.ShowMessage("No employees selected.");
            return false;
        }

        // A single selected employee is used without asking; otherwise the popup lists only the
        // current selection.
        var employee = Employees.Length == 1
            ? Employees[0]
            : (await SelectionViewModel.ExecutePopup<EmployeeShell>(model =>
                    {
                        model.Columns.BeginUpdate()
                            .Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
                            {
                                Column = x => x.Code,
                                Width = GridLength.Auto,
                                Alignment = TextAlignment.Center
                            })
                            .Add(new AvaloniaDataGridTextColumn<EmployeeShell>()
                            {
                                Column = x => x.Name,
                                Width = GridLength.Star,
                                Alignment = TextAlignment.Left
                            })
                            .EndUpdate();
                    }, args =>
                    {
                        return Employees;
                    }))
                ?.FirstOrDefault();

        if (employee is null)
            return false;

        // Looks at every loaded item on that date, whichever employee it belongs to; MaxBy gives
        // null when there are none.
        var lastAssignment = Model.Items
            .Where(x => x.Date == date)
            .ToList()
            .MaxBy(x => x.EndTime.TimeOfDay);

        if (lastAssignment is not null)
        {
            var start = lastAssignment.EndTime.TimeOfDay;
            // A one-hour slot after the last assignment, e.g. last ending 16:30 gives 16:30 to
            // 17:30; one ending 23:30 is clipped to 23:30 to 24:00.
            var end = start + TimeSpan.FromHours(1);
            if (end > TimeSpan.FromHours(24))
            {
                end = TimeSpan.FromHours(24);
            }
            return await NewAssignment(date, start, end, employee.ID);
        }
        else
        {
            // Only start, finish and enabled flag are fetched, sorted by day, and cached for this
            // employee.
            if (!_rosters.TryGetValue(employee.ID, out var rosters))
            {
                // If there is no last assignment, query the employee's roster for the given day
                rosters = Client.Query<EmployeeRosterItem>(
                        Filter<EmployeeRosterItem>.Where(x => x.Employee.ID).IsEqualTo(employee.ID),
                        Columns.None<EmployeeRosterItem>().Add(x => x.Start).Add(x => x.Finish).Add(x => x.Enabled),
                        new SortOrder<EmployeeRosterItem>(x => x.Day))
                    .ToArray<EmployeeRosterItem>();
                _rosters[employee.ID] = rosters;
            }

            var roster = RosterUtils.GetRoster(rosters, employee.RosterStart, date);
            // A disabled roster day falls back to 09:00 to 10:00.
            if (!roster.Enabled)
            {
                return await NewAssignment(date, TimeSpan.FromHours(9), TimeSpan.FromHours(10), employee.ID);
            }
            else
            {
                return await NewAssignment(date, roster.Start, roster.Finish, employee.ID);
            }
        }
    }

    /// <summary>
    /// Switching view and date separately would each start a refresh, so both are held and a single
    /// refresh follows.
    /// </summary>
    public void EmptyMonthBlockClicked(DateTime date)
    {
        _holdRefresh = true;
        ViewType = AssignmentsViewType.Day;
        Date = date;
        _holdRefresh = false;
        
        MessageDialog.ErrorIfFail(Model.RefreshAsync(true), true);
    }

    public void EmptyMonthBlockHeld(DateTime date, CoreMenu<IImage> menu)
    {
        menu.AddItem("New Assignment", async () => await NewAssignment(date));
    }

    public async Task BlockClicked(AssignmentShell assignment)
    {
        await OpenAssignmentClick(assignment);
    }

    public void BlockHeld(AssignmentShell assignment, CoreMenu<IImage> menu)
    {
        // Assignments linked to a delivery are labelled as deliveries, and OpenAssignmentClick
        // opens them in the delivery view.
        menu.AddItem(assignment.DeliveryID != Guid.Empty ? "View Delivery" : "View Assignment", () => OpenAssignmentClick(assignment));
        // Deleting is offered only when the user has delete permission for assignments.
        if (Security.CanDelete<Selnoto.Classes.Assignment>())
        {
            menu.AddItem("Delete Assignment", () => DeleteAssignmentClick(assignment));
        }
    }

    /// <summary>
    /// The delivery is reloaded by ID; if none comes back, control falls through to the assignment
    /// editor.
    /// </summary>
    private async Task<bool> OpenAssignmentClick(AssignmentShell shell)
    {
        if (shell.DeliveryID != System.Guid.Empty)
        {
            var model = new DeliveryModel(DataAccess, () => Filter<Delivery>.Where(x => x.ID).IsEqualTo(shell.DeliveryID), () => DefaultCacheFileName<DeliveryShell>(shell.DeliveryID));
            await model.RefreshAsync(true);
            var delivery = model.FirstOrDefault();
            if (delivery != null)
            {
                Navigation.Navigate<DeliveryViewModel>(x => x.Delivery = delivery);
                return true;
            }
        }
        Navigation.Navigate<AssignmentEditViewModel>(x => x.Shell = shell);
        return true;
    }
    
    /// <summary>
    /// Cancelling returns false without touching anything; the server delete is awaited before the
    /// item is removed from the local model.
    /// </summary>
    private async Task<bool> DeleteAssignmentClick(AssignmentShell shell)
    {
        var yes = await MessageDialog.ShowYesCancel("Are you sure you wish to delete this assignment?");
        if (!yes) return false;
        await Client.DeleteAsync(shell.Entity, "Deleted on Mobile Device");
        Model.DeleteItem(shell);
        return true;
    }

    [RelayCommand]
    private void Menu()
    {
        // Flips between day and month; any other value becomes day.
        ViewType = ViewType switch
        {
            AssignmentsViewType.Day => AssignmentsViewType.Month,
            AssignmentsViewType.Month => AssignmentsViewType.Day,
            _ => AssignmentsViewType.Day
        };
    }

    [RelayCommand]
    private void PreviousDay()
    {
        // Steps back one day in day view and one month otherwise; NextDay mirrors this.
        if (ViewType == AssignmentsViewType.Day)
            Date = Date.AddDays(-1);
        else
            Date = Date.AddMonths(-1);
    }
    
    [RelayCommand]
    private async Task SelectDay()
    {
        // A null result means cancelled; a MinValue result is read as today.
        var date = await Navigation.Popup<ObmeLor.Avalonia.Components.DateSelector.DateSelectorViewModel, DateTime?>(x => x.Date = Date);
        if (date != null)
            Date = date.Value == DateTime.MinValue ? DateTime.Today : date.Value;
    }
    
    [RelayCommand]
    private void Today() => Date = DateTime.Today;

    [RelayCommand]
    private void NextDay()
    {
        if (ViewType == AssignmentsViewType.Day)
            Date = Date.AddDays(1);
        else
            Date = Date.AddMonths(1);
    }
    
    /// <summary>
    /// Updates the dependent state: the ID list, which also saves settings, per-employee columns
    /// only for more than one employee, the display name, and a reload.
    /// </summary>
    partial void OnEmployeesChanged(EmployeeShell[] value)
    {
        EmployeeIDs = value.ToArray(x => x.ID);
        ShowColumns = value.Length > 1;
        EmployeeName = value.Length == 0 ? "No Employee Selected"
            : value.Length == 1 ? value[0].Name
            : "Multiple Employees";
        
        MessageDialog.ErrorIfFail(Model.RefreshAsync(true), true);
    }

    partial void OnEmployeeIDsChanged(Guid[] value)
    {
        Settings.Employees = value;
        LocalConfiguration.Save(Settings);
    }

    /// <summary>
    /// Only day view reloads here; month view reloads when DateRange changes instead.
    /// </summary>
    partial void OnDateChanged(DateTime value)
    {
        UpdateTitle();
        Settings.Date = value;
        LocalConfiguration.Save(Settings);
        if (ViewType == AssignmentsViewType.Day && !_holdRefresh)
        {
            MessageDialog.ErrorIfFail(Model.RefreshAsync(true), true);
        }
    }

    /// <summary>
    /// SelectedTab and ViewType set each other, and the loop ends because the generated setters
    /// raise no change when the value is unchanged.
    /// </summary>
    partial void OnSelectedTabChanged(int value)
    {
        ViewType = value == 0 ? AssignmentsViewType.Day : AssignmentsViewType.Month;
    }

    partial void OnViewTypeChanged(AssignmentsViewType value)
    {
        SelectedTab = value == AssignmentsViewType.Day ? 0 : 1;

        // Settings are saved only on a real change, so the constructor's initial assignment does
        // not write them back.
        if (value != Settings.ViewType)
        {
            Settings.ViewType = value;
            LocalConfiguration.Save(Settings);
        }
        
        UpdateTitle();
        // Model is null during construction, and _holdRefresh lets a caller batch changes.
        if (Model != null && !_holdRefresh)
        {
            MessageDialog.ErrorIfFail(Model.RefreshAsync(true), true);
        }
    }

    /// <summary>
    /// Day view ignores DateRange in its filter, so only month view reloads.
    /// </summary>
    partial void OnDateRangeChanged((DateTime, DateTime) value)
    {
        if (ViewType == AssignmentsViewType.Month)
        {
            MessageDialog.ErrorIfFail(Model.RefreshAsync(true), true);
        }
    }

    /// <summary>
    /// Set only while EmptyMonthBlockClicked changes view and date together.
    /// </summary>
    private bool _holdRefresh = false;
}
