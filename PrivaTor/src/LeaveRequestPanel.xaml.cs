/*
 * Hosts leave requests as a tabbed panel with a calendar page and a request grid page. Refresh
 * reads the selected tab index and refreshes only that page, and a tab switch calls Refresh again
 * so the page just shown is up to date. Selection and data-model requests always go to the grid,
 * even while the calendar is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for LeaveRequestPanel.xaml
    /// </summary>
    public partial class LeaveRequestPanel : UserControl, IPanel<LeaveRequest>
    {
        public LeaveRequestPanel()
        {
            InitializeComponent();
        }

        public bool IsReady { get; set; }
        public event DataModelUpdateEvent? OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
            HumanResourcesSetupActions.EmployeeTeams(host);
            HumanResourcesSetupActions.EmployeeActivities(host);
            host.CreateSetupSeparator();
            HumanResourcesSetupActions.EmployeeStandardLeave(host);
            HumanResourcesSetupActions.LeaveRequestApprovals(host);
        }

        public string SectionName => "Leave Requests";

        /// <summary>
        /// Turns the ID values the grid extracts for the given selection into an in-list filter on
        /// ID, so the model covers exactly those requests.
        /// </summary>
        public DataModel DataModel(Selection selection)
        {
            var IDs = LeaveRequests.ExtractValues(x => x.ID, selection).ToArray();

            return new LeaveRequestDataModel(
                FilterBuilder.InList(Filter<LeaveRequest>.Where(x => x.ID), IDs)
            );
        }

        public void Heartbeat(TimeSpan time)
        {

        }


        public void Refresh()
        {
            // Index 0 is the calendar and index 1 is the grid; any other index refreshes nothing.
            if (LeavePages.SelectedIndex == 0)
            {
                LeaveCalendar.Refresh();
            }
            else if (LeavePages.SelectedIndex == 1)
            {
                LeaveRequests.Refresh(false, true);
            }
        }

        public Dictionary<string, object[]> Selected()
        {
            return LeaveRequests.Selected();
        }

        public void Setup()
        {
            LeaveRequests.Refresh(true, false);
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {

        }

        private void LeavePages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged is a routed event, so it also bubbles up from selectors nested
            // inside the pages; this check limits refreshes to changes whose source is the tab
            // control.
            if (e.Source is DynamicTabControl)
                Refresh();
        }
    }
}
