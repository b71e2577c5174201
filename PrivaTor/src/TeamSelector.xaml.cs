/*
 * Loads employees, their roster items, teams and employee-team links in one multi-query, then lets
 * the user check teams and returns the matching employees with their rosters. Setup must run
 * before GetEmployeeData or setting Selection, because both read the arrays it fills. When every
 * team is checked, the selection becomes the single CoreUtils.FullGuid marker, and every employee
 * is also linked to that marker. The item-checked handler does nothing while an EventSuppressor
 * scope is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace PrivaTor;

public partial class TeamSelector : UserControl
{
    
    private ListEntry[] _teams;
    /// <summary>
    /// Each tuple is (team ID, employee ID, employee name).
    /// </summary>
    private Tuple<Guid, Guid, string>[] _employeeteams;
    /// <summary>
    /// Employees with no roster items have no key here.
    /// </summary>
    private Dictionary<Guid, EmployeeRosterItem[]> _rosters;
    private CoreTable _employees;
    
    public TeamSelectorSettings Settings { get; set; }
    
    public event TeamSelectorSettingsChanged SettingsChanged;
    public event TeamSelectorSelectionChanged SelectionChanged;

    private void UpdateSettings()
    {
    }

    #region public methods

    public TeamSelector()
    {
        Settings = new TeamSelectorSettings();
        using var _ = new EventSuppressor(Suppress.This);
        InitializeComponent();
    }

    public void Setup()
    {
        using var _ = new EventSuppressor(Suppress.This);
        
        var multiresult = Client.QueryMultiple(
            new KeyedQueryDef<Employee>(LookupFactory.DefineFilter<Employee>(), null, 
                new SortOrder<Employee>(x => x.Name)), 
            new KeyedQueryDef<EmployeeRosterItem>(
                FilterBuilder.InQuery(Filter<EmployeeRosterItem>.Where(x => x.Employee.ID), LookupFactory.DefineFilter<Employee>(), x => x.ID)
                ),
            new KeyedQueryDef<Team>(LookupFactory.DefineFilter<Team>(), Columns.None<Team>().Add(x => x.ID).Add(x => x.Name), new SortOrder<Team>(x => x.Name)),
            new KeyedQueryDef<EmployeeTeam>(LookupFactory.DefineFilter<EmployeeTeam>(), Columns.None<EmployeeTeam>().Add(x => x.Team.ID).Add(x => x.Employee.ID).Add(x => x.Employee.Name)));
        
        _employees = multiresult.Get<Employee>();
        // Groups roster items by employee ID so GetEmployeeData can find an employee's rosters
        // with one lookup.
        _rosters = multiresult.Get<EmployeeRosterItem>().ToObjects<EmployeeRosterItem>().GroupBy(x => x.Employee.ID, x => x).ToDictionary(
            x => x.Key,
            x => x.ToArray());

        // Real team links are joined with one FullGuid-keyed tuple per employee, so choosing "all
        // teams" also takes in employees with no team; Union drops any duplicate tuples.
        _employeeteams = multiresult.Get<EmployeeTeam>().Rows
            .Select(row =>
                new Tuple<Guid, Guid, string>(row.Get<Selnoto.Classes.EmployeeTeam, Guid>(c => c.Team.ID, true),
                    row.Get<Selnoto.Classes.EmployeeTeam, Guid>(c => c.Employee.ID, true),
                    row.Get<Selnoto.Classes.EmployeeTeam, string>(c => c.Employee.Name, true)))
            .Union(_employees.Rows
                .Select(r =>
                    new Tuple<Guid, Guid, string>(CoreUtils.FullGuid, r.Get<Employee, Guid>(c => c.ID, true), 
                        r.Get<Employee, string>(c => c.Name, true))))
            .ToArray();

        _teams = multiresult.Get<Team>().Rows.Select(r =>
        {
            var item = new ListEntry();
            item.Key = r.Get<Team, Guid>(c => c.ID, true);
            item.Value = r.Get<Team, string>(c => c.Name, true);
            return item;
        }).ToArray();
        
        SelectedTeams.ItemsSource = _teams;
    }

    public T[] GetEmployeeData<T>(System.Func<CoreRow, EmployeeRosterItem[], T> transform)
    {
        var output = new List<T>();

        var selteams = GetSelectedTeams();
        
        // A FullGuid selection matches every tuple. Otherwise an employee in two selected teams
        // yields two tuples, and Distinct reduces them to one ID.
        var empids = _employeeteams.Where(x => CoreUtils.Contains(selteams, CoreUtils.FullGuid) || CoreUtils.Contains(selteams, x.Item1)).Select(x => x.Item2).Distinct().ToArray();

        // Output keeps the order of _employees, which the query sorts by name.
        foreach (var row in _employees.Rows.Where(r => CoreUtils.Contains(empids, r.Get<Employee, Guid>(c => c.ID, true))))
        {
            if (!_rosters.TryGetValue(row.Get<Employee, Guid>(x => x.ID, true), out var rosters))
            {
                // An employee with no roster items still reaches the transform, with an empty
                // array.
                rosters = Array.Empty<EmployeeRosterItem>();
            }

            output.Add(transform(row, rosters));
        }

        return output.ToArray();
    }
    
    
    #endregion
    
    private Guid[] GetSelectedTeams()
    {
        // With 3 of 3 teams checked this returns [FullGuid]; with 2 of 3 it returns those two
        // keys. With no teams loaded, 0 equals 0, so it also returns [FullGuid]. If teams exist
        // but none are checked, the result is empty and GetEmployeeData returns no employees.
        if (SelectedTeams.SelectedItems.Count != SelectedTeams.Items.Count)
        {
            return SelectedTeams.SelectedItems.OfType<ListEntry>().Select(x => x.Key).ToArray();
        }
        else
        {
            return new[] { CoreUtils.FullGuid };
        }
    }

    private class ListEntry
    {
        public Guid Key { get; set; }
        public string Value { get; set; }
    }

    public TeamSelectorData Selection
    {
        get => GetSelectionData();
        set => SelectTeams(value);
    }


    private TeamSelectorData GetSelectionData()
    {
        return new TeamSelectorData(GetSelectedTeams());
    }

    private void SelectTeams(TeamSelectorData selection)
    {
        using var _ = new EventSuppressor(Suppress.This);
        // A FullGuid in the selection checks every team, the reverse of GetSelectedTeams.
        var itmz = _teams
            .Where(x => CoreUtils.Contains(selection.Teams, CoreUtils.FullGuid) || CoreUtils.Contains(selection.Teams, x.Key));
        // Clearing first means teams missing from the selection end up unchecked.
        SelectedTeams.SelectedItems.Clear();
        foreach (var itm in itmz)
        {
            SelectedTeams.SelectedItems.Add(itm);
        }
    }

    private enum Suppress
    {
        This
    }
    
    private void SelectedTeams_OnItemChecked(object sender, Syncfusion.Windows.Tools.Controls.ItemCheckedEventArgs e)
    {
        if (EventSuppressor.IsSet(Suppress.This)) return;
        UpdateSettings();
        // Listeners get the same team IDs that the Selection getter would return.
        SelectionChanged?.Invoke(this, new TeamSelectorSelectionChangedArgs(GetSelectionData()));
    }
}
