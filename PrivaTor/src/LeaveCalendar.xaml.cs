/*
 * Shows leave as a grid with one row per date from the chosen start to the chosen end and one
 * column per selected employee, each cell holding a LeaveValue built from leave requests and
 * standard leave. The constructor loads teams, leave activities and employee rosters once,
 * restores saved settings and fills the team and employee pickers. Picker and date events flow
 * through LoadEmployees, SaveSettings and Refresh, and Refresh queries leave for the range and
 * rebuilds the DataTable behind the grid. The shared bReady flag stays false until construction
 * ends and is cleared while code changes selections itself, so the events those changes raise do
 * not save or refresh midway. Columns get their styles as the grid generates them, and the context
 * menu offers create, edit, delete and form actions based on the selected cells.
 */
using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.WPF;

using Microsoft.Win32;

using PrivaTor.Grids;

using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Converter;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.ScrollAxis;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.XlsIO;

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Activity = Selnoto.Classes.Activity;

namespace PrivaTor;

public partial class LeaveCalendar : UserControl
{
    /// <summary>
    /// Activities flagged IsLeave, loaded once; they feed the colour and code maps and the Create
    /// Leave Request submenu.
    /// </summary>
    private readonly CoreTable _activities;

    /// <summary>
    /// Activity ID to the short code made by Codify, handed to LeaveContentConverter for the cell
    /// text.
    /// </summary>
    private readonly Dictionary<Guid, string> _activityCodes = new();
    /// <summary>
    /// Activity ID to the colour parsed from the activity's Color string; an activity with a blank
    /// colour gets no entry.
    /// </summary>
    private readonly Dictionary<Guid, Color> _activityColors = new();
    /// <summary>
    /// Employee-team links sorted by team code, then employee name; the source of the team lists
    /// and of each team's employees.
    /// </summary>
    private readonly CoreTable _employeeteams;
    /// <summary>
    /// Employees shown as grid columns, ID to name; rebuilt on each Refresh and read for column
    /// headers and as the fallback selection.
    /// </summary>
    private readonly Dictionary<Guid, string> _employees = new();
    /// <summary>
    /// Per employee: ID, start date, finish date, roster items (null when no roster is stored) and
    /// roster start. Refresh uses it to decide whether a day is rostered, and the background
    /// converter receives it too.
    /// </summary>
    private readonly List<Tuple<Guid, DateTime, DateTime, EmployeeRosterItem[], DateTime>> _rosters = new();
    /// <summary>
    /// Team ID to name for the multi-team list, with the empty team removed.
    /// </summary>
    private readonly Dictionary<Guid, string> _teams = new();
    /// <summary>
    /// Gates every handler that saves or refreshes; false during construction and while code
    /// changes selections.
    /// </summary>
    private bool bReady;
    private LeaveRequestGrid lg;
    private LeaveSettings _settings;
    private StandardLeaveGrid sg;

    public LeaveCalendar()
    {
        InitializeComponent();

        // Must run before the pickers are filled, because the saved group, team and employee
        // selections are read from _settings below.
        LoadSettings();

        StartDate.DateTime = DateTime.Today;
        EndDate.DateTime = DateTime.Today.AddYears(1);

        // Both lookups go to the server in one batched query.
        var multiQuery = new MultiQuery();
        multiQuery.Add<EmployeeTeam>(null, null,
            new SortOrder<EmployeeTeam>(x => x.Team.Code).ThenBy(x => x.Employee.Name));
        multiQuery.Add<Activity>(FilterBuilder.IsEqualTo(Filter<Activity>.Where(x => x.IsLeave), true));
        multiQuery.Query();
        _employeeteams = multiQuery.Get<EmployeeTeam>();
        _activities = multiQuery.Get<Activity>();

        _teams = _employeeteams
            .ToDictionary<EmployeeTeam, Guid, string>(c => c.Team.ID, c => c.Team.Name);
        if (_teams.ContainsKey(Guid.Empty))
        {
            _teams.Remove(Guid.Empty);
        }

        var comboGroups = _employeeteams
            .ToDictionary<EmployeeTeam, Guid, string>(c => c.Team.ID, c => c.Team.Name);
        // CoreUtils.FullGuid is a pseudo team; choosing it switches to the multi-team list, where
        // several teams can be checked.
        comboGroups[CoreUtils.FullGuid] = "Multiple Teams";

        Teams.ItemsSource = comboGroups;
        Teams.SelectedValue = _settings.GroupID;
        // bReady is still false, so this only sets the team list's row heights.
        ChangeSelectedTeams(_settings.GroupID);

        OnlyShowLeaveBox.IsChecked = _settings.OnlyShowLeave;

        SelectedTeams.ItemsSource = _teams;
        // Restores the teams checked in the saved settings.
        foreach (KeyValuePair<Guid, string> item in SelectedTeams.Items)
        {
            if (_settings.SelectedGroups.Contains(item.Key))
            {
                SelectedTeams.SelectedItems.Add(item);
            }
        }

        // Passing false selects only the saved employees; since bReady is still false, the
        // SaveSettings and Refresh calls inside return at once.
        LoadEmployees(false);

        foreach (var activity in _activities.Rows)
        {
            var id = activity.Get<Activity, Guid>(c => c.ID);
            var color = activity.Get<Activity, string>(c => c.Color);

            if (!string.IsNullOrWhiteSpace(color))
            {
                _activityColors[id] = (Color)ColorConverter.ConvertFromString(color);
            }

            var description = activity.Get<Activity, string>(c => c.Description);

            // For example, a description of "Annual Leave" gives the code "AL".
            var codeText = Codify(description);

            _activityCodes[id] = codeText;
        }

        // Per-employee lookups built from the team links and keyed by employee ID, then merged
        // into one _rosters tuple per employee.
        var rStart =
            _employeeteams.ToDictionary<EmployeeTeam, Guid, DateTime>(x => x.Employee.ID, x => x.Employee.RosterStart);
        var eStart =
            _employeeteams.ToDictionary<EmployeeTeam, Guid, DateTime>(x => x.Employee.ID, x => x.Employee.StartDate);
        var eEnd = _employeeteams.ToDictionary<EmployeeTeam, Guid, DateTime>(x => x.Employee.ID, x => x.Employee.FinishDate);
        var rosters = _employeeteams.ToDictionary<EmployeeTeam, Guid, string>(x => x.Employee.ID, x => x.Employee.Roster);

        foreach (var e in eStart.Keys)
        {
            var start = eStart[e];
            var end = eEnd[e];
            // A blank roster string leaves the roster null, so Refresh finds no roster day for
            // that employee.
            var roster = !string.IsNullOrWhiteSpace(rosters[e])
                ? Serialization.Deserialize<List<EmployeeRosterItem>>(rosters[e], false).ToArray()
                : null;
            var rStartAt = rStart[e];
            _rosters.Add(new Tuple<Guid, DateTime, DateTime, EmployeeRosterItem[], DateTime>(e, start, end, roster,
                rStartAt));
        }

        // Only from here on do the event handlers save and refresh.
        bReady = true;
    }

    /// <summary>
    /// Takes the first character of each space-separated word after upper-casing, so "sick leave"
    /// gives "SL". Empty words from repeated spaces are skipped, and a null or blank name gives
    /// "??".
    /// </summary>
    private static string Codify(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "??";
        }

        var result = "";
        foreach (var word in name.ToUpper().Split(' '))
        {
            if (word.Any())
            {
                result += word.First();
            }
        }

        // A name made only of other whitespace, such as tabs, yields a whitespace result, so the
        // "??" fallback applies here as well.
        if (!string.IsNullOrWhiteSpace(result))
        {
            return result;
        }

        return "??";
    }

    /// <summary>
    /// Loads the stored LeaveSettings and fills in defaults that the rest of the control relies on.
    /// </summary>
    [MemberNotNull(nameof(_settings))]
    private void LoadSettings()
    {
        _settings = new UserConfiguration<LeaveSettings>("").Load();
        // Settings holding only a single GroupID get that team copied into SelectedGroups, so the
        // multi-team list starts with it checked.
        if (!_settings.SelectedGroups.Any() && _settings.GroupID != Guid.Empty)
        {
            _settings.SelectedGroups.Add(_settings.GroupID);
        }
        // A stored size of zero would collapse the multi-team list when it is shown, so 200 pixels
        // is used instead.
        if (_settings.ListSize == 0)
        {
            _settings.ListSize = 200;
        }
    }

    /// <summary>
    /// Copies the current picker state into _settings and persists it; does nothing until
    /// construction has finished.
    /// </summary>
    private void SaveSettings()
    {
        if (!bReady)
        {
            return;
        }

        try
        {
            _settings.GroupID = (Guid?)Teams.SelectedValue ?? Guid.Empty;

            _settings.SelectedGroups.Clear();
            foreach (KeyValuePair<Guid, string> g in SelectedTeams.SelectedItems)
            {
                _settings.SelectedGroups.Add(g.Key);
            }

            _settings.SelectedEmployees.Clear();
            foreach (KeyValuePair<Guid, string> e in SelectedEmployees.SelectedItems)
            {
                _settings.SelectedEmployees.Add(e.Key);
            }

            // The height reads zero while the team list rows are collapsed for a single team, so
            // the last real size is kept for when the list is shown again.
            if (EmployeeGrid.RowDefinitions[1].ActualHeight != 0)
            {
                _settings.ListSize = EmployeeGrid.RowDefinitions[1].ActualHeight;
            }

            _settings.OnlyShowLeave = OnlyShowLeaveBox.IsChecked == true;
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
        }

        // The write runs on a background task so the UI thread is not blocked.
        Task.Run(() => { new UserConfiguration<LeaveSettings>("").Save(_settings); });
    }

    /// <summary>
    /// Rebuilds the whole grid: queries leave overlapping the date range for the selected
    /// employees, expands it into one LeaveValue per employee per day, and binds a fresh DataTable.
    /// </summary>
    public void Refresh()
    {
        if (!bReady)
        {
            return;
        }

        using (new WaitCursor())
        {
            _employees.Clear();
            var leaveValues = new List<LeaveValue>();

            var multiQuery = new MultiQuery();

            // The filter starts as a match on CoreUtils.FullGuid, and each selected employee is
            // ORed onto it, so with nobody selected it matches only that pseudo ID.
            var filter = FilterBuilder.IsEqualTo(Filter<LeaveRequest>.Where(x => x.Employee.ID), CoreUtils.FullGuid);
            foreach (KeyValuePair<Guid, string> e in SelectedEmployees.Items)
            {
                if (!SelectedEmployees.SelectedItems.Contains(e))
                {
                    continue;
                }

                filter = FilterBuilder.IsEqualTo(filter.Or(x => x.Employee.ID), e.Key);
                // _employees ends up holding exactly the selected employees, and it decides the
                // table columns.
                _employees[e.Key] = e.Value;
            }

            var start = StartDate.DateTime ?? DateTime.Today;
            var end = EndDate.DateTime ?? DateTime.Today.AddYears(1);

            // Overlap test: To on or after start and From on or before end, with rejected requests
            // left out. A request from the 1st to the 3rd overlaps a range that starts on the 2nd.
            var leaveFilter = FilterBuilder.IsNotEqualTo(
                    FilterBuilder.IsLessThanOrEqualTo(
                            FilterBuilder.IsGreaterThanOrEqualTo(Filter<LeaveRequest>.Where(x => x.To), start).And(x => x.From), end)
                        .And(x => x.Status), LeaveRequestStatus.Rejected);
            // ANDed with the employee filter so that only selected employees' requests are
            // returned.
            leaveFilter.Ands.Add(filter);
            multiQuery.Add(leaveFilter,
                Columns.None<LeaveRequest>().Add(x => x.ID).Add(x => x.Employee.ID).Add(x => x.From)
                    .Add(x => x.FromTime).Add(x => x.To).Add(x => x.ToTime).Add(x => x.LeaveType.ID)
                    .Add(x => x.LeaveType.Description).Add(x => x.Status));

            // Standard leave has no employee filter; it is applied to every displayed employee
            // below.
            multiQuery.Add(
                FilterBuilder.IsLessThanOrEqualTo(
                    FilterBuilder.IsGreaterThanOrEqualTo(Filter<StandardLeave>.Where(x => x.To), start).And(x => x.From),
                    end),
                Columns.None<StandardLeave>().Add(x => x.ID).Add(x => x.From).Add(x => x.FromTime).Add(x => x.To)
                    .Add(x => x.ToTime).Add(x => x.LeaveType.ID));

            multiQuery.Query();
            var leaveRequests = multiQuery.Get<LeaveRequest>();
            var standardLeave = multiQuery.Get<StandardLeave>();

            var employeeSet = new HashSet<Guid>();

            // Each standard leave is clamped to the range and then expanded into one Approved,
            // Standard LeaveValue per day, inclusive of its last day, for every displayed
            // employee.
            foreach (var row in standardLeave.Rows)
            {
                var id = row.Get<StandardLeave, Guid>(x => x.ID);
                var activity = row.Get<StandardLeave, Guid>(x => x.LeaveType.ID);
                var from = row.Get<StandardLeave, DateTime>(x => x.From);
                from = from < start ? start : from;
                var to = row.Get<StandardLeave, DateTime>(x => x.To);
                to = to > end ? end : to;
                for (var day = from; day <= to; day = day.AddDays(1))
                {
                    foreach (var employee in _employees.Keys)
                    {
                        leaveValues.Add(new LeaveValue(id, employee, day, activity, LeaveRequestStatus.Approved, true));
                    }
                }
            }

            // Leave requests are expanded per day for their own employee, keeping the request's
            // status.
            foreach (var row in leaveRequests.Rows)
            {
                var id = row.Get<LeaveRequest, Guid>(x => x.ID);
                var employee = row.Get<LeaveRequest, Guid>(x => x.Employee.ID);
                var activity = row.Get<LeaveRequest, Guid>(x => x.LeaveType.ID);
                var status = row.Get<LeaveRequest, LeaveRequestStatus>(x => x.Status);

                var from = row.Get<LeaveRequest, DateTime>(x => x.From);
                from = from < start ? start : from;
                var to = row.Get<LeaveRequest, DateTime>(x => x.To);
                to = to > end ? end : to;
                var timeEnd = row.Get<LeaveRequest, TimeSpan>(x => x.ToTime);
                // The end bound includes ToTime. From the 3rd to the 5th with ToTime 00:00 gives
                // the 3rd and 4th; with ToTime 17:00 it also gives the 5th.
                for (var day = from; day < to.Add(timeEnd); day = day.AddDays(1))
                {
                    // Only pending and approved requests count as leave for the "only show leave"
                    // filter; standard leave never does.
                    if (status == LeaveRequestStatus.Pending || status == LeaveRequestStatus.Approved)
                    {
                        employeeSet.Add(employee);
                    }

                    leaveValues.Add(new LeaveValue(id, employee, day, activity, status, false));
                }
            }

            // With the option on, employees without a pending or approved request in the range
            // lose their column.
            if (_settings.OnlyShowLeave)
            {
                foreach (var employee in _employees.Keys.Where(x => !employeeSet.Contains(x)))
                {
                    _employees.Remove(employee);
                }
            }

            // The Date column, then one column per employee named by the employee's GUID string;
            // that name is parsed back into the employee ID when columns are generated and when
            // selections are read.
            var t = new DataTable();
            t.Columns.Add("Date", typeof(DateTime));
            foreach (var employee in _employees.Keys)
            {
                t.Columns.Add(employee.ToString(), typeof(object));
            }
            var date = start;
            // One row per calendar day, with both ends included.
            while (date <= end)
            {
                var row = new List<object> { date };
                foreach (var employee in _employees.Keys)
                {
                    LeaveValue? dat = null;

                    // Leave is looked up only on days the employee's roster marks as enabled; a
                    // day off, or an employee without a roster entry, gets the empty placeholder.
                    var roster = _rosters.FirstOrDefault(x => x.Item1 == employee);
                    if (roster != null)
                    {
                        var r = RosterUtils.GetRoster(roster.Item4, roster.Item5, date);
                        if (r != null && r.Enabled)
                        {
                            // Standard leave wins over a leave request on the same day; the
                            // request is looked up only when no standard leave is found.
                            dat = leaveValues.FirstOrDefault(x =>
                                x.Employee.Equals(employee) && x.Date.Equals(date) && x.Standard);
                            if (dat is null)
                            {
                                dat = leaveValues.FirstOrDefault(x =>
                                    x.Employee.Equals(employee) && x.Date.Equals(date) && !x.Standard);
                            }
                        }
                    }
                    // A placeholder with Guid.Empty as ID marks a cell with no leave; HasData,
                    // GetData and GetLeaveIDs all treat that ID as empty.
                    row.Add(dat ?? new LeaveValue(Guid.Empty, employee, date, Guid.Empty, LeaveRequestStatus.Pending, false));
                }

                t.Rows.Add(row.ToArray());
                date = date.AddDays(1);
            }

            dataGrid.ItemsSource = t;
        }
    }

    /// <summary>
    /// Styles each generated column. The Date column gets a fixed width of 100 and cannot take
    /// focus. Each employee column is 30 wide, binds background, foreground, font style and weight
    /// to the cell's LeaveValue through converters, shows the activity code as its text and uses
    /// the employee's name as its header.
    /// </summary>
    private void DataGrid_AutoGeneratingColumn(object sender, AutoGeneratingColumnArgs e)
    {
        e.Column.TextAlignment = TextAlignment.Center;
        e.Column.HorizontalHeaderContentAlignment = HorizontalAlignment.Center;
        e.Column.ColumnSizer = GridLengthUnitType.None;

        var binding = e.Column.ValueBinding as Binding;
        // The binding path is the DataTable column name, so "Date" singles out the date column and
        // every other path is an employee GUID.
        if (binding.Path.Path.Equals("Date"))
        {
            e.Column.Width = 100;
            e.Column.HeaderStyle = Resources["DateHeaderStyle"] as Style;
            e.Column.AllowFocus = false;
            return;
        }

        var st = new Style(typeof(GridCell));
        st.Setters.Add(new Setter(BackgroundProperty,
            new Binding(binding.Path.Path)
            {
                Converter = new LeaveBackgroundConverter
                {
                    Colors = _activityColors,
                    Rosters = _rosters
                }
            }));
        st.Setters.Add(new Setter(ForegroundProperty,
            new Binding(binding.Path.Path) { Converter = new LeaveForegroundConverter() }));
        st.Setters.Add(new Setter(FontStyleProperty,
            new Binding(binding.Path.Path)
            {
                Converter = new LeaveFontStyleConverter()
            }));

        st.Setters.Add(new Setter(FontWeightProperty,
            new Binding(binding.Path.Path)
            {
                Converter = new LeaveFontWeightConverter()
            }));
        e.Column.CellStyle = st;

        e.Column.Width = 30;

        e.Column.HeaderStyle = Resources["ContentHeaderStyle"] as Style;
        // Relies on _employees holding the same employees as the table's columns, since both are
        // set in the same Refresh.
        e.Column.HeaderText = _employees[Guid.Parse(binding.Path.Path)];

        e.Column.DisplayBinding = new Binding()
        {
            Path = new PropertyPath(e.Column.MappingName),
            Converter = new LeaveContentConverter
            {
                Abbreviations = _activityCodes
            }
        };

        e.Column.AllowFocus = true;
    }

    /// <summary>
    /// Gives the earliest and latest date among the selected cells and the distinct employees whose
    /// columns are touched. Date-column cells add a date but no employee. With no employee column
    /// selected, all displayed employees are returned; with no cells selected, from stays MaxValue
    /// and to stays MinValue.
    /// </summary>
    private void GetSelectionData(out DateTime from, out DateTime to, out Guid[] ids)
    {
        var employees = new List<Guid>();
        from = DateTime.MaxValue;
        to = DateTime.MinValue;
        foreach (GridCellInfo cell in dataGrid.GetSelectedCells())
        {
            if (Guid.TryParse((cell.Column.ValueBinding as Binding).Path.Path, out var employee))
            {
                if (!employees.Contains(employee))
                {
                    employees.Add(employee);
                }
            }

            // The row's first item is always the Date column.
            var date = (DateTime)(cell.RowData as DataRowView).Row.ItemArray.First();
            if (date < from)
            {
                from = date;
            }

            if (date > to)
            {
                to = date;
            }
        }
        ids = employees.Any() ? employees.ToArray() : _employees.Keys.ToArray();
    }
    /// <summary>
    /// True when any selected data cell holds real leave rather than the empty placeholder.
    /// </summary>
    private bool HasData()
    {
        foreach (GridCellInfo cell in dataGrid.GetSelectedCells())
        {
            if (cell.IsDataRowCell)
            {
                var data = dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) as LeaveValue;
                if (data != null && data.ID != Guid.Empty)
                {
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Distinct IDs of the selected leave of one kind, either standard or request. A multi-day
    /// leave spans several cells but is listed once.
    /// </summary>
    private Guid[] GetLeaveIDs(bool standard)
    {
        var ids = new List<Guid>();
        foreach (GridCellInfo cell in dataGrid.GetSelectedCells())
        {
            if (cell.IsDataRowCell)
            {
                var data = dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) as LeaveValue;
                if (data != null && data.ID != Guid.Empty && data.Standard == standard && !ids.Contains(data.ID))
                {
                    ids.Add(data.ID);
                }
            }
        }
        return ids.ToArray();
    }
    /// <summary>
    /// The cell's LeaveValue, or null for a non-data cell or an empty placeholder.
    /// </summary>
    private LeaveValue? GetData(GridCellInfo cell)
    {
        if (!cell.IsDataRowCell)
        {
            return null;
        }
        if (dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) is not LeaveValue data || data.ID == Guid.Empty)
        {
            return null;
        }
        return data;
    }
    /// <summary>
    /// Single-cell check used on the current cell to decide whether inserting is allowed.
    /// </summary>
    private bool HasData(GridCellInfo? cell)
    {
        if (cell?.IsDataRowCell != true)
        {
            return false;
        }
        if (dataGrid.View.GetPropertyAccessProvider().GetValue(cell.RowData, cell.Column.MappingName) is not LeaveValue data || data.ID == Guid.Empty)
        {
            return false;
        }

        return true;
    }
    /// <summary>
    /// Builds one leave request per selected employee covering the selected date span, with the
    /// activity taken from the clicked menu item's Tag, and opens them in the editor. If the editor
    /// confirms, a form record is created for each of the activity's digital forms that applies to
    /// LeaveRequest, and the grid refreshes.
    /// </summary>
    private void CreateLeaveRequestClick(object sender, RoutedEventArgs e)
    {
        var activity = (sender as MenuItem).Tag as Activity;

        GetSelectionData(out var from, out var to, out var ids);

        var leaves = new List<LeaveRequest>();
        foreach (var employee in ids)
        {
            var leave = new LeaveRequest
            {
                From = from,
                To = to,
                LeaveType =
                {
                    ID = activity.ID
                },
                Employee =
                {
                    ID = employee
                }
            };
            leaves.Add(leave);
        }

        // The editor grid is created on first use and reused afterwards.
        lg ??= new LeaveRequestGrid();

        if (lg.EditItems(leaves.ToArray()))
        {
            Progress.ShowModal("Checking Forms...", progress =>
            {
                var forms = new List<LeaveRequestForm>();
                // Every request here shares one activity, so the first request's leave type stands
                // for all of them.
                var digitalforms = new Client<ActivityForm>().Query(FilterBuilder
                    .IsEqualTo(FilterBuilder.IsEqualTo(Filter<ActivityForm>.Where(x => x.Activity.ID),
                            leaves.First().LeaveType.ID)
                        .And(x => x.Form.AppliesTo), typeof(LeaveRequest).EntityName().Split('.').Last()));
                foreach (var leave in leaves)
                {
                    foreach (var row in digitalforms.Rows)
                    {
                        var activityform = row.ToObject<ActivityForm>();
                        var form = new LeaveRequestForm();
                        // Each form is linked to its request by the request's ID.
                        form.Parent.ID = leave.ID;
                        form.Form.ID = activityform.Form.ID;
                        form.Form.Synchronise(activityform.Form);
                        new DigitalFormDataModel<LeaveRequest, LeaveRequestLink, LeaveRequestForm>(leave, form, Array.Empty<DigitalFormVariable>());
                        form.Description = activityform.Form.Description;
                        forms.Add(form);
                    }
                }

                // Saving happens only when the activity has forms.
                if (forms.Any())
                {
                    progress.Report("Saving forms...");
                    new Client<LeaveRequestForm>().Save(forms, "Created from Leave Calendar");
                }
            });
            Refresh();
        }
    }
    /// <summary>
    /// Standard leave covers the selected date span for everyone; the selected employees are read
    /// but not used.
    /// </summary>
    private void CreateStandardLeaveClick(object sender, RoutedEventArgs e)
    {
        GetSelectionData(out var from, out var to, out var ids);
        var leave = new StandardLeave()
        {
            From = from,
            To = to
        };

        sg ??= new StandardLeaveGrid();

        if (sg.EditItems(new[] { leave }))
        {
            Refresh();
        }
    }
    /// <summary>
    /// Loads the selected leave requests in full, with the editor's columns, so they can be edited
    /// or deleted.
    /// </summary>
    private IEnumerable<LeaveRequest> GetSelectedLeaveRequests()
    {
        var leaveids = GetLeaveIDs(false);
        if (leaveids.Any())
        {
            lg ??= new LeaveRequests();
            var leaveTable = new Client<LeaveRequest>().Query(FilterBuilder.InList(Filter<LeaveRequest>.Where(x => x.ID), leaveids), lg.LoadEditorColumns());
            return leaveTable.Rows.Select(x => x.ToObject<LeaveRequest>()).ToArray();
        }
        return new LeaveRequest[0];
    }
    /// <summary>
    /// Standard-leave counterpart of GetSelectedLeaveRequests.
    /// </summary>
    private IEnumerable<StandardLeave> GetSelectedStandardLeaves()
    {
        var leaveids = GetLeaveIDs(true);
        if (leaveids.Any())
        {
            sg ??= new StandardLeaveGrid();
            var leaveTable = new Client<StandardLeave>().Query(
                FilterBuilder.InList(Filter<StandardLeave>.Where(x => x.ID), leaveids),
                sg.LoadEditorColumns());
            var leaves = leaveTable.Rows.Select(x => x.ToObject<StandardLeave>()).ToArray();
            return leaves;
        }
        return new StandardLeave[0];
    }
    /// <summary>
    /// Leave requests take priority: standard leave is edited only when no request is selected, so
    /// a mixed selection edits just the requests.
    /// </summary>
    private void EditLeaveClick(object sender, RoutedEventArgs e)
    {
        var leaves = GetSelectedLeaveRequests().ToArray();
        if (leaves.Any())
        {
            lg ??= new LeaveRequests();
            if (lg.EditItems(leaves))
            {
                Refresh();
            }
            return;
        }

        var sLeaves = GetSelectedStandardLeaves().ToArray();
        if (sLeaves.Any())
        {
            sg ??= new StandardLeaveGrid();

            if (sg.EditItems(sLeaves))
            {
                Refresh();
            }
            return;
        }
        MessageBox.Show("Nothing to edit!");
    }
    /// <summary>
    /// Same priority as editing; each kind is deleted only after a Yes in its own confirmation box.
    /// </summary>
    private void DeleteLeaveClick(object sender, RoutedEventArgs e)
    {
        var leaves = GetSelectedLeaveRequests().ToArray();
        if (leaves.Any())
        {
            if (MessageBox.Show("Delete Leave Request  Information?", "Confirm Delete", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                using (new WaitCursor())
                {
                    new Client<LeaveRequest>().Delete(leaves, "Deleted from Calendar");
                }

                Refresh();
            }
            return;
        }
        var sLeaves = GetSelectedStandardLeaves().ToArray();
        if (sLeaves.Any())
        {
            if (MessageBox.Show("Delete Standard Leave Information?", "Confirm Delete", MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                using (new WaitCursor())
                {
                    new Client<StandardLeave>().Delete(sLeaves, "Deleted from Calendar");
                }

                Refresh();
            }
            return;
        }
        MessageBox.Show("Nothing to delete!");
    }

    /// <summary>
    /// Rebuilds the context menu each time it opens. Right-clicking the header row or the date
    /// column (index 0) suppresses the menu. Create entries appear when the current cell is empty,
    /// edit and delete when any selected cell holds leave, and Digital Forms when the current cell
    /// itself holds leave.
    /// </summary>
    private void DataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var container = GridHelper.GetVisualContainer(dataGrid);
        var point = Mouse.GetPosition(container);
        var index = container.PointToCellRowColumnIndex(point);

        if (index.RowIndex < 1 || index.ColumnIndex < 1)
        {
            e.Handled = true;
            return;
        }

        dataGrid.ContextMenu.Items.Clear();

        var allowInsert = !HasData(dataGrid.CurrentCellInfo);
        var allowEdit = HasData();

        if (allowInsert)
        {
            var leaveMenu = new MenuItem() { Header = "Create Leave Request" };
            foreach (var row in _activities.Rows)
            {
                var leaveItem = new MenuItem()
                {
                    Header = row.Get<Activity, string>(c => c.Description),
                    Tag = row.ToObject<Activity>()
                };
                leaveItem.Click += CreateLeaveRequestClick;
                leaveMenu.Items.Add(leaveItem);
            }
            dataGrid.ContextMenu.Items.Add(leaveMenu);
            dataGrid.ContextMenu.Items.Add(new Separator());

            var standardItem = new MenuItem() { Header = "Create Standard Leave" };
            standardItem.Click += CreateStandardLeaveClick;
            dataGrid.ContextMenu.Items.Add(standardItem);
        }
        // A separator between the create and edit groups appears only when both are shown.
        if (allowEdit && allowInsert)
        {
            dataGrid.ContextMenu.Items.Add(new Separator());
        }
        if (allowEdit)
        {
            var editLeaveItem = new MenuItem() { Header = "Edit Leave" };
            editLeaveItem.Click += EditLeaveClick;
            dataGrid.ContextMenu.Items.Add(editLeaveItem);
            dataGrid.ContextMenu.Items.Add(new Separator());

            var deleteLeaveItem = new MenuItem() { Header = "Delete Leave" };
            deleteLeaveItem.Click += DeleteLeaveClick;
            dataGrid.ContextMenu.Items.Add(deleteLeaveItem);

            var cell = GetData(dataGrid.CurrentCellInfo);
            if (cell != null)
            {
                dataGrid.ContextMenu.Items.Add(new Separator());
                var formItem = new MenuItem() { Header = "Digital Forms" };
                // The leave request is loaded from the server only when the form menu needs it.
                formItem.PopulateFormMenu<LeaveRequestForm, LeaveRequest, LeaveRequestLink>(cell.ID,
                    () => new Client<LeaveRequest>()
                        .Load(FilterBuilder.IsEqualTo(Filter<LeaveRequest>.Where(x => x.ID), cell.ID)).First());
                dataGrid.ContextMenu.Items.Add(formItem);
            }
        }
    }
    /// <summary>
    /// Any date change rebuilds the grid once construction is done.
    /// </summary>
    private void DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!bReady)
        {
            return;
        }

        Refresh();
    }

    /// <summary>
    /// Checks only the chosen team in the multi-team list, or leaves the checks as they are for the
    /// FullGuid choice, then reloads employees with all of them selected. bReady is cleared first
    /// so each check does not trigger its own reload; LoadEmployees runs while the flag is still
    /// cleared, so its own save and refresh return without acting.
    /// </summary>
    private void SyncSelectedTeams(Guid teamid)
    {
        var wasReady = bReady;
        bReady = false;

        if (teamid != CoreUtils.FullGuid)
        {
            SelectedTeams.SelectedItems.Clear();

            foreach (KeyValuePair<Guid, string> item in SelectedTeams.Items)
            {
                if (item.Key == teamid)
                {
                    SelectedTeams.SelectedItems.Add(item);
                }
            }
        }

        LoadEmployees(true);

        bReady = wasReady;
    }

    private void GroupsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo can report no value while its items are being replaced.
        if (Teams.SelectedValue == null)
        {
            return;
        }

        var teamid = (Guid)Teams.SelectedValue;

        ChangeSelectedTeams(teamid);

        SyncSelectedTeams(teamid);
    }

    /// <summary>
    /// FullGuid shows the multi-team list at the saved pixel height, with its following row sized
    /// automatically; any single team collapses both rows to zero.
    /// </summary>
    private void ChangeSelectedTeams(Guid teamid)
    {
        if (teamid == CoreUtils.FullGuid)
        {
            EmployeeGrid.RowDefinitions[1].Height = new GridLength(_settings.ListSize, GridUnitType.Pixel);
            EmployeeGrid.RowDefinitions[2].Height = new GridLength(1, GridUnitType.Auto);
        }
        else
        {
            // bReady is cleared around the height change so handlers triggered by it do not save.
            var wasReady = bReady;
            bReady = false;
            EmployeeGrid.RowDefinitions[1].Height = new GridLength(0, GridUnitType.Pixel);
            EmployeeGrid.RowDefinitions[2].Height = new GridLength(0, GridUnitType.Pixel);
            bReady = wasReady;
        }
    }

    /// <summary>
    /// Checking or unchecking a team reloads the employee list with everyone in it selected.
    /// </summary>
    private void SelectedTeams_ItemChecked(object sender, ItemCheckedEventArgs e)
    {
        if (!bReady)
        {
            return;
        }

        LoadEmployees(true);
    }

    /// <summary>
    /// Gathers employees from every checked team (a FullGuid entry takes all of them) into one list
    /// keyed by ID, so a person in two teams appears once. Selects the saved employees, or all when
    /// selectall is true, then saves and refreshes.
    /// </summary>
    private void LoadEmployees(bool selectall)
    {
        var items = new Dictionary<Guid, string>();

        foreach (var item in SelectedTeams.SelectedItems)
        {
            if (item != null)
            {
                var key = ((KeyValuePair<Guid, string>)item).Key;

                foreach (var row in _employeeteams.Rows.Where(r =>
                             r.Get<EmployeeTeam, Guid>(c => c.Team.ID).Equals(key) || key.Equals(CoreUtils.FullGuid)))
                {
                    items[row.Get<EmployeeTeam, Guid>(c => c.Employee.ID)] =
                        row.Get<EmployeeTeam, string>(c => c.Employee.Name);
                }
            }
        }

        // Replacing the source and selecting items raises selection events; with bReady cleared
        // they return early, leaving one save and refresh at the end.
        var wasReady = bReady;
        bReady = false;

        SelectedEmployees.ItemsSource = items;

        foreach (var item in SelectedEmployees.Items)
        {
            var pair = (KeyValuePair<Guid, string>)item;
            if (_settings.SelectedEmployees.Contains(pair.Key) | selectall)
            {
                SelectedEmployees.SelectedItems.Add(item);
            }
        }

        bReady = wasReady;

        SaveSettings();

        Refresh();
    }

    private void EmployeesSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised during setup and events that neither add a real item nor remove
        // one.
        if (!bReady || ((e.AddedItems.Count == 0 || e.AddedItems[0] == null) && e.RemovedItems.Count == 0))
        {
            return;
        }

        SaveSettings();

        Refresh();
    }

    /// <summary>
    /// Exports the grid's current view to an Excel 2013 workbook, lets the user choose a file name
    /// (by default the LeaveRequest entity's last name segment plus .xlsx), saves it and opens it
    /// with the shell.
    /// </summary>
    private void Export_Click(object sender, RoutedEventArgs e)
    {
        ExcelExportingOptions excelOptions = new()
        {
            ExcelVersion = ExcelVersion.Excel2013
        };
        var excelEngine = dataGrid.ExportToExcel(dataGrid.View, excelOptions);

        IWorkbook workbook = excelEngine.Excel.Workbooks[0];

        var save = new SaveFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            FileName = typeof(LeaveRequest).EntityName().Split('.').Last() + ".xlsx"
        };

        if (save.ShowDialog() == true)
        {
            try
            {
                workbook.SaveAs(save.FileName);
                // Opening the file needs UseShellExecute so the program registered for .xlsx is
                // used.
                Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving spreadsheet!\n\n" + ex.Message);
            }
        }
    }

    /// <summary>
    /// Resizing the team list records its new height as ListSize.
    /// </summary>
    private void SelectedTeams_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        SaveSettings();
    }

    /// <summary>
    /// Saves the option first, because Refresh reads OnlyShowLeave from _settings.
    /// </summary>
    private void OnlyShowLeaveBox_Checked(object sender, RoutedEventArgs e)
    {
        SaveSettings();
        Refresh();
    }
}
