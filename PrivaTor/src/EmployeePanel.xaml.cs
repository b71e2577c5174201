/*
 * Hosts the employee screen: a main employee grid with detail grids for rosters, teams, roles,
 * activities, forms, qualifications, spreadsheets and jobs, plus an employee/role cross tab. The
 * constructor loads grid settings and column layouts for the child grids, then builds the XAML
 * with events suppressed. Setup applies saved layout, hides columns, runs the first refresh of
 * each grid and decides which tabs are visible. Selecting an employee passes it into every detail
 * grid and refreshes them. Split and size changes are written back to user configuration, except
 * while the Suppress.Events scope is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows;
using System.Windows.Controls;

using ObmeLor.Core;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Wpf;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    /// <summary>
    /// Per-user layout of the panel. The constructor's defaults are the combined view, a 250 anchor
    /// width, a 250 role row and a 400 roster row.
    /// </summary>
    public class EmployeePanelSettings : IUserConfigurationSettings
    {
        public DynamicSplitPanelView View { get; set; }
        public double AnchorWidth { get; set; }
        public double RoleHeight { get; set; }
        public double RosterHeight { get; set; }
        
        public EmployeePanelSettings()
        {
            View = DynamicSplitPanelView.Combined;
            AnchorWidth = 250;
            RoleHeight = 250;
            RosterHeight = 400;
        }
    }

    /// <summary>
    /// Interaction logic for EmployeePanel.xaml
    /// </summary>
    public partial class EmployeePanel: UserControl, IPanel<Employee>
    {
        /// <summary>
        /// DoSaveSettings writes into this object, so DoLoadSettings (called from Setup) has to run
        /// before any save.
        /// </summary>
        private EmployeePanelSettings _settings;

        /// <summary>
        /// The only suppression key; handlers check it to skip saving while layout is being
        /// applied.
        /// </summary>
        enum Suppress
        {
            Events,
        }

        /// <summary>
        /// Stays false until the first Refresh, so tab selection changes made during construction
        /// and setup do not trigger refreshes.
        /// </summary>
        private bool _loaded;

        private void DoLoadSettings()
        {
            // The suppressor is held while saved values are applied, so the size and split
            // handlers, which check it, do not save a half-applied layout.
            using (new EventSuppressor(Suppress.Events))
            {
                _settings = new UserConfiguration<EmployeePanelSettings>().Load();

                SplitPanel.View = _settings.View;
                SplitPanel.AnchorWidth = _settings.AnchorWidth;

                // The stored doubles become absolute pixel heights via the GridLength(double)
                // constructor.
                RoleGridRow.Height = new GridLength(_settings.RoleHeight);
                RosterGridRow.Height = new GridLength(_settings.RosterHeight);
            }
        }

        private void DoSaveSettings()
        {
            _settings.View = SplitPanel.View;
            _settings.AnchorWidth = SplitPanel.AnchorWidth;

            _settings.RoleHeight = RoleGridRow.Height.Value;
            _settings.RosterHeight = RosterGridRow.Height.Value;

            new UserConfiguration<EmployeePanelSettings>().Save(_settings);
        }
        
        public EmployeePanel()
        {
            // Grid settings and column layouts for every child grid's key are loaded in batches
            // before InitializeComponent creates those grids. Column layouts are loaded from both
            // user and global configuration.
            new UserConfiguration<DynamicGridSettings>()
                .LoadAll(new[] {"EmployeeSpreadsheet", "EmployeeQualification.Employee", "JobEmployee", "EmployeeDigitalForm", "EmployeeActivity", "EmployeeRole", "EmployeeTeam", "Employee"});

            new UserConfiguration<DynamicGridColumns>()
                .LoadAll(new[] {"JobEmployee", "EmployeeSpreadsheet", "EmployeeQualification.Employee", "EmployeeDigitalForm" , "EmployeeActivity","EmployeeRole.EmployeeRoles", "EmployeeTeam.EmployeeTeams", "Employee"});

            new GlobalConfiguration<DynamicGridColumns>()
                .LoadAll(new[] {"JobEmployee", "EmployeeSpreadsheet", "EmployeeQualification.Employee", "EmployeeDigitalForm" , "EmployeeActivity","EmployeeRole.EmployeeRoles", "EmployeeTeam.EmployeeTeams", "Employee"});
            
            // Creating the controls can raise the size and split handlers. Suppression stops them
            // from calling DoSaveSettings while _settings is still null.
            using (new EventSuppressor(Suppress.Events))
            {
                InitializeComponent();
            }
        }
        
        #region IPanel<Employee> Members

        public event DataModelUpdateEvent OnUpdateDataModel;

        public Dictionary<string, object[]> Selected()
        {
            // Keyed by the Employee entity name and holding the employee grid's selected rows.
            return new Dictionary<string, object[]>() { { CoreUtils.EntityName(typeof(Employee)), Employees.SelectedRows } };
        }

        public void Setup()
        {
            using (new EventSuppressor(Suppress.Events))
            {
                DoLoadSettings();
                // Hidden columns are added before the first Employees refresh below.
                Employees.HiddenColumns.Add(x => x.RosterTemplate.ID);
                Employees.HiddenColumns.Add(x => x.RosterStart);

                Employees.Refresh(true, false);
                Rosters.Refresh(true, false);
                Teams.Refresh(true, false);
                Roles.Refresh(true, false);
                Activities.Refresh(true, false);
                Forms.Refresh(true, false);
                Qualifications.Refresh(true, false);
                Spreadsheets.Refresh(true, false);
                Jobs.Refresh(true, false);

                // The role cross tab is shown only when the user can view employees, roles and
                // employee roles.
                RoleCrossTab.Visibility = Security.CanView<Employee>() && Security.CanView<Role>() && Security.CanView<EmployeeRole>()
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                // With one visible tab, it is collapsed and selected, so its content shows without
                // a tab header. With none, the loop does nothing.
                var visibleTabs = Tab.Items.OfType<DynamicTabItem>().Where(x => x.Visibility == Visibility.Visible).ToList();
                if (visibleTabs.Count <= 1)
                {
                    foreach (var tab in visibleTabs)
                    {
                        tab.Visibility = Visibility.Collapsed;
                        Tab.SelectedItem = tab;
                    }
                }
            }
        }

        public void Shutdown(CancelEventArgs cancel)
        {
            return;
        }

        public void CreateToolbarButtons(IPanelHost host)
        {
            HumanResourcesSetupActions.SecurityGroups(host);
            host.CreateSetupSeparator();
            HumanResourcesSetupActions.EmployeeGroups(host);
            HumanResourcesSetupActions.EmployeePositions(host);
            HumanResourcesSetupActions.EmployeeRoles(host);
            HumanResourcesSetupActions.EmployeeTeams(host);
            HumanResourcesSetupActions.EmployeeActivities(host);
            HumanResourcesSetupActions.EmployeeQualifications(host);
            HumanResourcesSetupActions.EmployeeRosters(host);
            
            host.CreateSetupSeparator();
            HumanResourcesSetupActions.EmployeeOvertimeRules(host);
            HumanResourcesSetupActions.EmployeeOvertime(host);
            HumanResourcesSetupActions.EmployeeStandardLeave(host);
            
            host.CreateSetupSeparator();
            HumanResourcesSetupActions.EmployeeSpreadsheetTemplates(host);
        }

        public bool IsReady { get; set; }

        #endregion

        private void Tab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes bubbling up from nested selectors (sender is not Tab) and
            // any that occur before the first Refresh.
            if (sender != Tab || !_loaded)
                return;
            RefreshCurrentTab();     
        }

        private void RefreshCurrentTab()
        {
            // Only the employee tab and the role cross tab have refresh logic; other tabs are left
            // as they are.
            if (Tab.SelectedTab == EmployeeTab)
                RefreshEmployeeTab();
            else if (Tab.SelectedTab == RoleCrossTab)
                RefreshRoleTab();
        }

        private void RefreshRoleTab()
        {
            EmployeeRoles.Refresh(true, true);
        }

        private void RefreshEmployeeTab()
        {
            Employees.Refresh(false, true);
            Rosters.Refresh(false, true);
            Teams.Refresh(false, true);
            Roles.Refresh(false, true);
            Activities.Refresh(false, true);
            Forms.Refresh(false, true);
            Qualifications.Refresh(false, true);
            Spreadsheets.Refresh(false, true);
            Jobs.Refresh(false, true);
        }

        public void Refresh()
        {
            RefreshCurrentTab();
            // Set after the first refresh, so later tab switches refresh the newly selected tab.
            _loaded = true;
        }

        public string SectionName => "Employees";

        public DataModel DataModel(Selection selection)
        {
            // The IDs of the selected employee rows become an InList filter for the data model.
            var keys = Employees.ExtractValues(x => x.ID, selection).ToArray();
            return new AutoDataModel<Employee>(Filter<Employee>.Where(x => x.ID).InList(keys));

        }
        
        public void Heartbeat(TimeSpan time)
        {
        }

        #region Employee
        private void Employees_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // With no selected row, a new Employee is used, so every detail grid is still
            // reassigned and refreshed rather than keeping the previous employee.
            var employee = e.Rows?.FirstOrDefault()?.ToObject<Employee>() ?? new Employee();
            
            Roles.EmployeeID = employee.ID;
            Teams.EmployeeID = employee.ID;
            Activities.Left = employee;
            Forms.Left = employee;
            // Rosters is given the employee through Load and is not refreshed here. Employees
            // itself is not refreshed either.
            Rosters.Load(employee);
            Qualifications.ID = employee.ID;
            Spreadsheets.Master = employee;
            Jobs.Left = employee;
            
            Teams.Refresh(false, true);
            Roles.Refresh(false, true);
            Activities.Refresh(false, true);
            Forms.Refresh(false, true);
            Qualifications.Refresh(false, true);
            Spreadsheets.Refresh(false, true);
            Jobs.Refresh(false, true);

        }

        private void SplitPanel_OnChanged(object sender, DynamicSplitPanelSettings e)
        {
            // Layout changes are saved immediately, except while settings are being applied under
            // suppression.
            if (EventSuppressor.IsSet(Suppress.Events))
                return;
            DoSaveSettings();
        }
        #endregion Employee
        
        #region Roles
        private void Roles_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events))
                return;
            DoSaveSettings();
        }
        
        private void Roles_OnOnChanged(object sender, EventArgs args)
        {
            // A change in the employee's roles is followed by refreshing the activities and forms
            // grids.
            Activities.Refresh(false, true);
            Forms.Refresh(false, true);
        }

        #endregion

        #region Rosters

        private void Rosters_OnOnChanged(object sender, EventArgs args)
        {
        }
        
        
        private void Rosters_OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (EventSuppressor.IsSet(Suppress.Events))
                return;
            DoSaveSettings();
        }
        
        private void Rosters_EmployeeChanged()
        {
            // The employee grid is reloaded because roster template and roster start are fields on
            // Employee.
            Employees.Refresh(false, true);
        }

        #endregion Rosters
    }
}
