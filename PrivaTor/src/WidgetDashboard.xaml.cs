/*
 * Shows three widgets for timesheets, tasks and manufacturing, all filtered by one date and one
 * employee group chosen in the header. Setup starts an asynchronous load of employee groups into
 * the selector and sets up each widget. Refresh and Shutdown pass through to all three, and
 * shutdown stops at the first widget that cancels. Date and group changes reach the widgets only
 * while IsReady is true, and IsReady is never set within this class.
 */
using PrivaTor.WidgetGroups;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Wpf;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for WidgetDashboard.xaml
    /// </summary>
    public partial class WidgetDashboard : UserControl, IBasePanel
    {
        public bool IsReady { get; set; } = false;

        /// <summary>
        /// Maps group ID to description for the selector; it is null from the start of LoadGroups
        /// until the query callback fills it.
        /// </summary>
        Dictionary<Guid, string> groups;

        public WidgetDashboard()
        {
            InitializeComponent();
        }

        public event DataModelUpdateEvent OnUpdateDataModel;

        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public string SectionName => "Widget Dashboard";

        public DataModel DataModel(Selection selection) => new WidgetDashboardDataModel();

        public void Heartbeat(TimeSpan time)
        {
        }

        public void Refresh()
        {
            Timesheets.Refresh();
            Tasks.Refresh();
            Manufacturing.Refresh();
        }

        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Setup()
        {
            LoadGroups();
            Timesheets.Setup();
            Tasks.Setup();
            Manufacturing.Setup();
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            Timesheets.Shutdown(cancel);
            if (cancel?.Cancel == true) return;
            Tasks.Shutdown(cancel);
            if (cancel?.Cancel == true) return;
            Manufacturing.Shutdown(cancel);
        }

        /// <summary>
        /// Queries only ID and Description of every employee group, sorted by description. Two
        /// fixed entries are added before the results: CoreUtils.FullGuid for all employees and
        /// Guid.Empty for no group. SelectedValue is cleared before ItemsSource is replaced, and
        /// SelectedIndex 0 then selects the first listed entry; these UI updates go through the
        /// Dispatcher.
        /// </summary>
        private void LoadGroups()
        {
            groups = null;
            new Client<EmployeeGroup>().Query(null, Columns.None<EmployeeGroup>()
                .Add(x => x.ID)
                .Add(x => x.Description),
                new SortOrder<EmployeeGroup>(x => x.Description),
                CoreRange.All, (o, e) =>
                {
                    groups = new() { { CoreUtils.FullGuid, "All Employees" }, { Guid.Empty, "(No Group Assigned)" } };
                    o.LoadDictionary<EmployeeGroup, Guid, string>(groups, x => x.ID, x => x.Description);
                    Dispatcher.Invoke(() =>
                    {
                        SelectEmployees.SelectedValue = null;
                        SelectEmployees.ItemsSource = groups;
                        SelectEmployees.SelectedIndex = 0;
                    });
                });
        }

        /// <summary>
        /// Day stepping requires SelectDate to hold a value. The new date reaches the widgets
        /// through SelectDate_DateTimeChanged.
        /// </summary>
        private void PrevDay_Click(object sender, RoutedEventArgs e)
        {
            SelectDate.DateTime = SelectDate.DateTime.Value.AddDays(-1);
        }

        private void NextDay_Click(object sender, RoutedEventArgs e)
        {
            SelectDate.DateTime = SelectDate.DateTime.Value.AddDays(1);
        }

        /// <summary>
        /// While IsReady is false the change is ignored, and the widgets keep their previous date.
        /// </summary>
        private void SelectDate_DateTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (IsReady)
            {
                Timesheets.Date = SelectDate.DateTime.Value;
                Tasks.Date = SelectDate.DateTime.Value;
                Manufacturing.Date = SelectDate.DateTime.Value;
            }
        }

        private void SelectEmployees_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns while not ready and when the selection is cleared, which LoadGroups does
            // before replacing ItemsSource; otherwise the value is a Guid key from groups.
            if (!IsReady || SelectEmployees.SelectedValue == null) return;

            Timesheets.GroupID = (Guid)SelectEmployees.SelectedValue;
            Tasks.GroupID = (Guid)SelectEmployees.SelectedValue;
            Manufacturing.GroupID = (Guid)SelectEmployees.SelectedValue;
        }
    }

    /// <summary>
    /// Data model returned by DataModel for any selection; it only supplies a name.
    /// </summary>
    public class WidgetDashboardDataModel : DataModel
    {
        public override string Name => "Widget Dashboard";
    }
}
