/*
 * A calendar panel for assignments that keeps its user settings under "CalendarPanel", fills the
 * host's setup toolbar with human-resources actions, and otherwise leaves setup and refresh to the
 * base calendar.
 */
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor
{
    public class CalendarPanel : Calendar, IPanel<Assignment>
    {
        public string SectionName { get; }

        public CalendarPanel()
        {
            SectionName = "Calendar";

            // Each load or save builds a fresh UserConfiguration for the same key, so the two
            // handlers read and write one shared settings entry.
            LoadSettings += (sender) => new UserConfiguration<CalendarSettings>("CalendarPanel").Load();
            SaveSettings += (sender, properties) => new UserConfiguration<CalendarSettings>("CalendarPanel").Save(properties);

            HeaderVisibility = Visibility.Visible;
        }

        /// <summary>
        /// Declared with new, this event hides the base calendar's event of the same name, so code
        /// holding a CalendarPanel reference subscribes here and not to the base event.
        /// </summary>
        public new event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            // Setup actions are added in four groups split by separators: security, employee
            // organisation, overtime and leave, then assignment costing.
            HumanResourcesSetupActions.SecurityGroups(host);

            host.CreateSetupSeparator();

            HumanResourcesSetupActions.EmployeeTeams(host);
            HumanResourcesSetupActions.EmployeeActivities(host);
            HumanResourcesSetupActions.EmployeeRosters(host);

            host.CreateSetupSeparator();

            HumanResourcesSetupActions.EmployeeOvertimeRules(host);
            HumanResourcesSetupActions.EmployeeOvertime(host);
            HumanResourcesSetupActions.EmployeeStandardLeave(host);

            host.CreateSetupSeparator();

            HumanResourcesSetupActions.AssignmentCostingSettings(host);


        }

        public Dictionary<string, object[]> Selected()
        {
            // Reports no selection by returning an empty map.
            return new Dictionary<string, object[]> { };
        }

        public void Heartbeat(TimeSpan time)
        {
            
        }

        public override void Setup()
        {
            base.Setup();
        }

        public override void Refresh()
        {
            base.Refresh();
        }


    }
}
