/*
 * Lets the user pick employees through a team combo box, a checkable team list shown only in
 * multiple-teams mode, and a checkable employee list, then hands the chosen employees' rows and
 * rosters to a caller's transform. Setup loads employees, rosters, teams and team memberships once
 * and builds the arrays that every later step filters in memory. A combo change runs LoadTeams,
 * which then runs LoadEmployees to rebuild the employee list with every entry checked. A team
 * check goes straight to LoadEmployees. Guid.Empty stands for all staff, CoreUtils.FullGuid for
 * multiple teams or all employees checked, and the handlers do nothing while Suppress.This is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ObmeLor.Core;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.WPF;

namespace PrivaTor;

public partial class EmployeeSelector : UserControl
{

    /// <summary>
    /// Holds the saved split height. UpdateSettings writes it, and LoadTeams reads it when the team
    /// list is shown.
    /// </summary>
    public EmployeeSelectorSettings Settings { get; set; }
    
    public event EmployeeSelectorSettingsChanged? SettingsChanged;
    public event EmployeeSelectorSelectionChanged? SelectionChanged;

    /// <summary>
    /// Employee rows from Setup. GetEmployeeData passes the matching rows to its transform.
    /// </summary>
    private CoreTable _employees;
    /// <summary>
    /// Roster items per employee ID. Each array is in ascending Day order, because the query is
    /// sorted and GroupBy keeps source order.
    /// </summary>
    private Dictionary<Guid, EmployeeRosterItem[]> _rosters;

    private class ListEntry
    {
        public Guid Key { get; set; }
        public string Value { get; set; } = null!;
    }

    /// <summary>
    /// The same entry objects are placed in TeamList and in the Teams combo, so LoadTeams can
    /// select them by reference.
    /// </summary>
    private ListEntry[] _teams;
    /// <summary>
    /// Holds (team ID, employee ID, employee name) triples. Every employee also has a
    /// Guid.Empty-keyed triple, so the All Staff choice matches everyone.
    /// </summary>
    private Tuple<Guid, Guid, string>[] _employeeteams;

    /// <summary>
    /// A membership counts when its team is selected and every listed employee is checked, or when
    /// its employee is checked. For example, with team A selected and two of five employees
    /// checked, only those two IDs pass; with all five checked, any member of team A passes.
    /// Distinct keeps an employee in several teams from producing two results.
    /// </summary>
    public T[] GetEmployeeData<T>(Func<CoreRow, EmployeeRosterItem[], T> transform)
    {
        var result = new List<T>();

        var selteams = GetSelectedTeams();
        var selemps = GetSelectedEmployees();

        var empids = _employeeteams
            .Where(x => (selteams.Contains(x.Item1) && selemps.Contains(CoreUtils.FullGuid)) || selemps.Contains(x.Item2))
            .Select(c => c.Item2).Distinct()
            .ToArray();

        // Results follow the row order of _employees, not the order of empids.
        foreach (var row in _employees.Rows.Where(r =>
                     empids.Contains(r.Get<Employee, Guid>(c => c.ID))))
        {
            result.Add(transform(row, GetRoster(row.Get<Employee, Guid>(c => c.ID))));
        }

        return result.ToArray();
    }

    /// <summary>
    /// An ID with no roster items yields an empty array, so the transform never receives null.
    /// </summary>
    public EmployeeRosterItem[] GetRoster(Guid employeeID)
    {
        return _rosters.GetValueOrDefault(employeeID) ?? Array.Empty<EmployeeRosterItem>();
    }

    public EmployeeSelector()
    {
        Settings = new EmployeeSelectorSettings();

        // The handlers return early while this flag is set, so selection changes made during XAML
        // initialisation do not trigger loads or events.
        using (new EventSuppressor(Suppress.This))
        {
            InitializeComponent();
        }
    }
    
    public void Setup()
    {
        using (new EventSuppressor(Suppress.This))
        {
            

            // Issues four queries together. Employees come with the resource columns, roster items
            // are limited by an in-query to the employees the same lookup filter matches and
            // sorted by day, teams are sorted by name, and team memberships include employee
            // names.
            var data = Client.QueryMultiple(
                new KeyedQueryDef<Employee>(LookupFactory.DefineFilter<Employee>(), 
                    EmployeeResourceModel.Columns, null),
                new KeyedQueryDef<EmployeeRosterItem>(FilterBuilder.InQuery<EmployeeRosterItem, Guid, Employee>(
                        Filter<EmployeeRosterItem>.Where(x => x.Employee.ID), LookupFactory.DefineFilter<Employee>(),
                        c => c.ID), 
                    sortorder: new SortOrder<EmployeeRosterItem>(x  => x.Day, SortDirection.Ascending)),
                new KeyedQueryDef<Team>(LookupFactory.DefineFilter<Team>(),
                    Columns.None<Team>().Add(x => x.ID).Add(x => x.Name),
                    new SortOrder<Team>(x => x.Name, SortDirection.Ascending)),
                new KeyedQueryDef<EmployeeTeam>(LookupFactory.DefineFilter<EmployeeTeam>(),
                    Columns.None<EmployeeTeam>().Add(x => x.Team.ID).Add(x => x.Employee.ID).Add(x => x.Employee.Name))
                );

            _employees = data.Get<Employee>();

            _rosters = data.Get<EmployeeRosterItem>().ToObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID, x => x)
                .ToDictionary(x => x.Key, x => x.ToArray());
            
            _teams = data.Get<Team>().Rows.Select(r => new ListEntry()
            {
                Key = r.Get<Team, Guid>(c => c.ID),
                Value = r.Get<Team, string>(c => c.Name)
            }).ToArray();
            
            // TeamList holds only real teams, while the combo box also offers All Staff
            // (Guid.Empty) first and Multiple Teams (CoreUtils.FullGuid) last.
            TeamList.ItemsSource = _teams;
            var teamsCopy = new ObservableCollection<ListEntry>();
            teamsCopy.Add(new ListEntry()
            {
                Key = Guid.Empty,
                Value = "All Staff"
            });
            foreach(var team in _teams)
                teamsCopy.Add(team);
            teamsCopy.Add(new ListEntry()
            {
                Key = CoreUtils.FullGuid,
                Value = "Multiple Teams"
            });
            Teams.ItemsSource = teamsCopy;

            // Union drops duplicate tuples. The added Guid.Empty tuple for each employee lets
            // LoadEmployees treat All Staff like an ordinary team ID.
            _employeeteams = data.Get<EmployeeTeam>().Rows
                .Select(row => new Tuple<Guid, Guid, string>(
                    row.Get<EmployeeTeam, Guid>(c => c.Team.ID), 
                    row.Get<EmployeeTeam, Guid>(c => c.Employee.ID),
                    row.Get<EmployeeTeam, string>(c => c.Employee.Name)))
                .Union(_employees.Rows.Select(row => new Tuple<Guid, Guid, string>(
                    Guid.Empty, 
                    row.Get<Employee, Guid>(c => c.ID),
                    row.Get<Employee, string>(c => c.Name))))
                .ToArray();
            
            // Starts in All Staff mode. The assignment happens under suppression, so
            // TeamsSelectionChanged does not act on it.
            Teams.SelectedValue = Guid.Empty;
        }
    }

    /// <summary>
    /// Saves the team list height only in multiple-teams mode, where that row is visible. A change
    /// under one pixel is ignored: a saved 200 against a row of 200.4 changes nothing, while 203
    /// updates Settings and raises SettingsChanged unless suppression is active.
    /// </summary>
    private void UpdateSettings()
    {
        var changed = false;
        
        if (GetSelectedTeams().Contains(CoreUtils.FullGuid))
        {
            // If SplitPosition has changed, we need to save and notify
            if (Math.Abs(Settings.SplitPosition - TeamListRow.Height.Value) >= 1)
            {
                changed = true;
                Settings.SplitPosition = TeamListRow.Height.Value;
            }
        }

        if (changed && !EventSuppressor.IsSet(Suppress.This))
        {
            SettingsChanged?.Invoke(this, new EmployeeSelectorSettingsChangedArgs(Settings));
        }
    }
    
    /// <summary>
    /// Returns the combo value alone, or in multiple-teams mode FullGuid followed by the checked
    /// team keys. LoadTeams relies on FullGuid coming first and drops it with Skip(1). A null combo
    /// value counts as All Staff.
    /// </summary>
    private Guid[] GetSelectedTeams()
    {
        var team = Teams.SelectedValue != null ? (Guid)Teams.SelectedValue : Guid.Empty;

        if(team != CoreUtils.FullGuid)
            return new[] { team };
        
        return TeamList.SelectedItems.OfType<ListEntry>()
            .Select(x => x.Key)
            .Prepend(team)
            .ToArray();
    }

    /// <summary>
    /// Three of five checked gives those three keys, and none checked gives an empty array. An
    /// empty list counts as all checked, and "all checked" is reported as FullGuid alone.
    /// </summary>
    private Guid[] GetSelectedEmployees()
    {
        if (SelectedEmployees.SelectedItems.Count !=
            SelectedEmployees.Items.Count)
        {
            return SelectedEmployees.SelectedItems.OfType<ListEntry>()
                .Select(x => x.Key)
                .ToArray();
        }
        return new[] { CoreUtils.FullGuid };
    }
    
    public EmployeeSelectorData Selection
    {
        get => GetSelectionData();
        set => SelectEmployees(value);
    }
    
    private EmployeeSelectorData GetSelectionData()
    {
        return new EmployeeSelectorData(GetSelectedTeams(), GetSelectedEmployees());
    }
    
    /// <summary>
    /// Sets the combo first so LoadTeams rebuilds both lists with every employee checked, then
    /// narrows the checks to the requested IDs, or keeps them all when the request contains
    /// FullGuid. An empty team array sets the combo to Guid.Empty.
    /// </summary>
    private void SelectEmployees(EmployeeSelectorData selection)
    {
        using (new EventSuppressor(Suppress.This))
        {
            Teams.SelectedValue =
                selection.Teams.Contains(CoreUtils.FullGuid) ? CoreUtils.FullGuid : selection.Teams.FirstOrDefault();

            LoadTeams(selection.Teams);

            var items = (SelectedEmployees.ItemsSource as ObservableCollection<ListEntry>)!.Where(x =>
                selection.Employees.Contains(CoreUtils.FullGuid) ||
                selection.Employees.Contains(x.Key));

            SelectedEmployees.SelectedItems.Clear();
            foreach (var item in items)
            {
                SelectedEmployees.SelectedItems.Add(item);
            }
        }
    }

    /// <summary>
    /// Multiple-teams mode shows the team list at the saved split height with a 4-pixel splitter;
    /// any other value collapses both rows to zero. The employee list is then loaded from the
    /// checked teams or the single chosen team.
    /// </summary>
    private void LoadTeams(Guid[] teamids)
    {
        using (new EventSuppressor(Suppress.This))
        {


            var teamid = teamids.FirstOrDefault();

            if (Equals(teamid, CoreUtils.FullGuid))
            {
                TeamListRow.Height = new GridLength(Settings.SplitPosition, GridUnitType.Pixel);
                TeamListSplitterRow.Height = new GridLength(4, GridUnitType.Pixel);

                TeamList.SelectedItems = new ObservableCollection<object>(_teams.Where(x => teamids.Contains(x.Key)));

                LoadEmployees(teamids.Skip(1).ToArray());
            }
            else
            {
                TeamListRow.Height = new GridLength(0, GridUnitType.Pixel);
                TeamListSplitterRow.Height = new GridLength(0, GridUnitType.Pixel);
                LoadEmployees(new[] { teamid });
            }
        }
    }

    private void LoadEmployees(Guid[] teamids)
    {
        using (new EventSuppressor(Suppress.This))
        {

            

            // Ordering by name before filtering keeps the list alphabetical. Distinct on the (ID,
            // name) tuple lists an employee who is in two checked teams only once.
            var values = _employeeteams.OrderBy(x => x.Item3).Where(x => teamids.Contains(x.Item1)).Select(x =>
                    new Tuple<Guid, string>(x.Item2, x.Item3))
                .Distinct()
                .Select(x => new ListEntry() { Key = x.Item1, Value = x.Item2 })
                .ToArray();

            SelectedEmployees.ItemsSource =
                new ObservableCollection<ListEntry>(values);

            // Every freshly loaded employee starts checked, which GetSelectedEmployees reports as
            // FullGuid.
            SelectedEmployees.SelectedItems = new ObservableCollection<object>(values);

        }
    }

    /// <summary>
    /// Switches to All Staff and checks only the given employee. If that ID is not listed, every
    /// employee stays checked.
    /// </summary>
    public void SelectEmployee(Guid employeeid)
    {
        using (new EventSuppressor(Suppress.This))
        {
            Teams.SelectedValue = Guid.Empty;
            LoadTeams(new[] { Guid.Empty });

            if (SelectedEmployees.ItemsSource is ObservableCollection<ListEntry> items)
            {
                var employee = items.FirstOrDefault(x => x.Key == employeeid);
                if (employee != null)
                {
                    SelectedEmployees.SelectedItems = new ObservableCollection<object>() { employee };
                }
            }
        }
    }

    /// <summary>
    /// User changes reload the lists inside a suppressed scope. UpdateSettings and SelectionChanged
    /// run after that scope ends, so they are not suppressed and see the rebuilt lists.
    /// </summary>
    private void TeamsSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;

        using (new EventSuppressor(Suppress.This))
        {
            LoadTeams(GetSelectedTeams());
        }
        
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EmployeeSelectorSelectionChangedArgs(GetSelectionData()));
    }

    /// <summary>
    /// A team check reloads only the employee list, since the team list itself is unchanged.
    /// </summary>
    private void SelectedTeams_ItemChecked(object sender, Syncfusion.Windows.Tools.Controls.ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        
        using (new EventSuppressor(Suppress.This))
        {
            LoadEmployees(GetSelectedTeams());
        }
        
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EmployeeSelectorSelectionChangedArgs(GetSelectionData()));
    }
    
    /// <summary>
    /// Employee checks rebuild no list, so only the settings and the selection event are updated.
    /// </summary>
    private void SelectedEmployees_OnItemChecked(object sender, Syncfusion.Windows.Tools.Controls.ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        
        UpdateSettings();
        SelectionChanged?.Invoke(this, new EmployeeSelectorSelectionChangedArgs(GetSelectionData()));
    }

    /// <summary>
    /// Dragging the splitter resizes the team list, and UpdateSettings decides whether the new
    /// height is worth saving.
    /// </summary>
    private void SelectedTeams_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        
        UpdateSettings();
    }

    private enum Suppress
    {
        This
    }
}
