/*
 * Builds a one-day exception report of employees whose timesheets show leave, a start after the
 * roster, a finish before it, or entries created by another user. Three asynchronous loads fill in
 * the employees with their roster items, the leave activities and the day's timesheets. Each
 * callback calls CheckData, which runs ProcessData only once all three are non-null. Setting Date
 * reloads timesheets and setting GroupID reloads employees, each unbinding the grid first.
 * Activities are loaded only in Setup, so Setup must run before Refresh can produce a report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PrivaTor.WidgetGroups;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    class EmployeeSelectionGrid : EntitySelectionGrid<Employee>
    {
        public override DynamicGridColumns GenerateColumns()
        {
            var columns = new DynamicGridColumns();

            // The grid shows a single Name column.
            columns.Add<Employee>(x => x.Name, 0, "Name", "", Alignment.MiddleLeft);

            return columns;
        }
    }

    public class TimesheetWidgetProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }

    public class TimesheetWidgetElement : DashboardElement<TimesheetWidget, HumanResources, TimesheetWidgetProperties>
    {
    }

    /// <summary>
    /// Interaction logic for TimesheetWidget.xaml
    /// </summary>
    public partial class TimesheetWidget : UserControl, IDashboardWidget<HumanResources, TimesheetWidgetProperties>
    {
        public TimesheetWidget()
        {
            InitializeComponent();


            // The column order must match the argument order of report.Rows.Add in ProcessData.
            report.Columns.Add("ID", typeof(System.Guid));
            report.Columns.Add("Name", typeof(string));
            report.Columns.Add("Leave", typeof(string));
            report.Columns.Add("LateStart", typeof(TimeSpan));
            report.Columns.Add("EarlyFinish", typeof(TimeSpan));
            report.Columns.Add("ClockIn", typeof(string));
            report.Columns.Add("ClockOut", typeof(string));
            // Keying on ID lets ProcessData use Rows.Find to add at most one row per employee.
            report.PrimaryKey = new DataColumn[] { report.Columns[0] };
        }

        public TimesheetWidgetProperties Properties { get; set; }
        public event LoadSettings<TimesheetWidgetProperties> LoadSettings;
        public event SaveSettings<TimesheetWidgetProperties> SaveSettings;

        private DateTime _date = DateTime.Today;
        public DateTime Date
        {
            get => _date;
            // Reloads timesheets on every assignment, even when the value is unchanged.
            set
            {
                _date = value;
                LoadTimeSheets();
            }
        }

        private CoreTable activities;
        /// <summary>
        /// Maps each employee ID to the employee and all of that employee's roster items; it is
        /// null while a load is pending.
        /// </summary>
        private Dictionary<Guid, Tuple<Employee, List<EmployeeRosterItem>>> employeeData;
        private CoreTable timesheets;

        /// <summary>
        /// FullGuid stands for all groups, and LoadEmployees then applies no filter.
        /// </summary>
        private Guid _groupid = CoreUtils.FullGuid;
        public Guid GroupID
        {
            get => _groupid;
            set
            {
                _groupid = value;
                LoadEmployees(value);
            }
        }
        /// <summary>
        /// Loads employees and activities; timesheets arrive through Refresh or the Date setter,
        /// and whichever load finishes last builds the report.
        /// </summary>
        public void Setup()
        {
            LoadEmployees(GroupID);
            LoadActivities();
        }

        public void Refresh()
        {
            LoadTimeSheets();
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        private readonly DataTable report = new DataTable();

        /// <summary>
        /// Only unbinds the grid; the report rows stay until ProcessData clears them.
        /// </summary>
        private void ClearReport()
        {
            Report.ItemsSource = null;
        }

        private void LoadEmployees(Guid id)
        {
            ClearReport();
            // Setting this to null makes CheckData wait for the new employee results before
            // building.
            employeeData = null;

            var filter = id != CoreUtils.FullGuid ? new Filter<Employee>(x => x.Group.ID).IsEqualTo(id) : null;

            // Runs both queries in one call; InQuery limits roster items to the employees matched
            // by the same filter.
            Client.QueryMultiple((results, e) =>
            {
                if (results != null)
                {
                    // Groups roster items by employee so that each employee needs only one
                    // dictionary lookup.
                    var rosterItems = results.Get<EmployeeRosterItem>()
                        .ToObjects<EmployeeRosterItem>()
                        .GroupBy(x => x.Employee.ID)
                        .ToDictionary(x => x.Key, x => x);

                    employeeData = results.Get<Employee>()
                    .ToObjects<Employee>()
                    .ToDictionary(x => x.ID, x =>
                    {
                        // An employee with no roster items gets an empty list rather than null.
                        var sheet = rosterItems.GetValueOrDefault(x.ID)?.ToList() ?? new List<EmployeeRosterItem>();
                        return new Tuple<Employee, List<EmployeeRosterItem>>(x, sheet);
                    });
                    CheckData();
                }
                else if (e != null)
                {
                    // On error employeeData stays null, so no report is built until employees load
                    // again.
                    Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
                    Dispatcher.Invoke(() => MessageBox.Show("Error loading data: " + e.Message));
                }
            },
            new KeyedQueryDef<Employee>(filter),
            new KeyedQueryDef<EmployeeRosterItem>(new Filter<EmployeeRosterItem>(x => x.Employee.ID).InQuery(filter, x => x.ID)));
        }

        private void LoadActivities()
        {
            ClearReport();
            activities = null;
            // Loads only leave activities, fetching just their ID and Description.
            new Client<Activity>().Query(
                Filter<Activity>.Where(x => x.IsLeave).IsEqualTo(true),
                Columns.None<Activity>().Add(x => x.ID, x => x.Description),
                null,
                CoreRange.All,
                (CoreTable o, Exception e) =>
                {
                    // Stores whatever table arrives; if it is null, CheckData keeps waiting.
                    activities = o;
                    CheckData();
                });
        }

        private void LoadTimeSheets()
        {
            ClearReport();
            timesheets = null;
            // Loads every timesheet for Date, sorted by employee name.
            new Client<TimeSheet>().Query(
                Filter<TimeSheet>.Where(x => x.Date).IsEqualTo(Date),
                null,
                new SortOrder<TimeSheet>(x => x.Employee.Name),
                CoreRange.All,
                (CoreTable o, Exception e) =>
                {
                    timesheets = o;
                    CheckData();
                });
        }

        private void CheckData()
        {
            // The first loads to finish return here without work; the last one triggers the build.
            if (employeeData != null && activities != null && timesheets != null)
                ProcessData();
        }

        /// <summary>
        /// Returns the first letter of each space-separated word in upper case, for example "annual
        /// leave" gives "AL" because the empty part from the double space is skipped; when there
        /// are no non-empty words it returns "??".
        /// </summary>
        private string Codify(string name)
        {
            string res = "";
            foreach (var part in name.ToUpper().Split(' '))
            {
                if (part.Any())
                    res += part.First();
            }
            if (!string.IsNullOrWhiteSpace(res))
                return res;
            else
                return "??";
        }

        private void ProcessData()
        {
            try
            {
                // Clears the old rows so a rebuild does not keep earlier results.
                report.Rows.Clear();
                foreach (var sheet in timesheets.Rows)
                {
                    var empid = sheet.Get<TimeSheet, Guid>(x => x.Employee.ID, true);
                    var name = sheet.Get<TimeSheet, string>(x => x.Employee.Name, true);
                    // Find skips employees already reported, and employees outside employeeData
                    // (another group) are ignored. An employee with no row is recomputed on each
                    // of their timesheets, with the same outcome each time.
                    if (report.Rows.Find(empid) is null && employeeData.TryGetValue(empid, out var employee))
                    {
                        var (emp, items) = employee;
                        var user = emp.User.UserID;

                        var date = sheet.Get<TimeSheet, DateTime>(c => c.Date, true);

                        // Works out the roster for the timesheet's date and cuts it into that
                        // day's rostered blocks between 0 and 24 hours.
                        var roster = RosterUtils.GetRoster(items, emp.RosterStart, date);
                        var blocks = RosterUtils.GetBlocks(roster, date, TimeSpan.Zero, TimeSpan.FromDays(1.0));

                        // These are the earliest rostered start and the latest rostered finish.
                        // With no blocks, sRstart stays MaxValue, so starts are scanned but never
                        // count as late, while sRfinish stays zero and finishes are skipped.
                        var sRstart = blocks.Aggregate(TimeSpan.MaxValue, (time, block) => block.Start < time ? block.Start : time);
                        var sRfinish = blocks.Aggregate(TimeSpan.Zero, (time, block) => block.Finish > time ? block.Finish : time);

                        // All of this employee's timesheets, which the query has already limited
                        // to one date.
                        var rows = timesheets.Rows
                            .Where(r => r.Get<TimeSheet, Guid>(c => c.Employee.ID, true).Equals(empid));

                        // These sentinels ensure the first row's start and finish always replace
                        // them.
                        var rStart = new TimeSpan(Int64.MaxValue);
                        TimeSpan? rStart2 = null;
                        var rFinish = new TimeSpan(Int64.MinValue);
                        TimeSpan? rFinish2 = null;
                        string Start = "";
                        string Finish = "";
                        string leave = "";

                        List<string> leaves = new List<string>();

                        foreach (var row in rows)
                        {
                            var activity = row.Get<TimeSheet, Guid>(x => x.Activity.ID, true);

                            var activity2 = activities.Rows.FirstOrDefault(r => r.Get<Activity, Guid>(c => c.ID, true).Equals(activity));
                            if (activity2 != null)
                            {
                                var code = Codify(activity2.Get<Activity, string>(x => x.Description, true));
                                if (!leaves.Contains(code))
                                {
                                    leaves.Add(code);
                                }
                            }

                            // The leave codes are joined again after the loop, so this per-row
                            // join only matters for the final value.
                            leave = String.Join(",", leaves);

                            // A null CreatedBy becomes empty so that the Equals calls below do not
                            // throw.
                            var createdBy = row.Get<TimeSheet, string>(x => x.CreatedBy, true) ?? "";

                            // A rostered start of exactly midnight has zero ticks, which skips the
                            // start check.
                            if (sRstart.Ticks != 0)
                            {
                                var start = row.Get<TimeSheet, TimeSpan>(x => x.Start, true);
                                // Keeps the earliest start seen so far and flags it as late only
                                // while it is after the rostered start. For example, with a 07:00
                                // roster and rows at 09:00 then 07:15, rStart2 ends at 07:15; a
                                // later 06:50 row resets it to null.
                                if (start < rStart)
                                {
                                    rStart = start;

                                    if (rStart > sRstart)
                                        rStart2 = rStart2 == null || rStart < rStart2 ? rStart : rStart2;
                                    else
                                        rStart2 = null;

                                    // Names the creator of the earliest-start row, or leaves it
                                    // blank when the employee's own user created it.
                                    Start = createdBy.Equals(user) ? "" : createdBy;
                                }
                            }
                            

                            if (sRfinish.Ticks != 0)
                            {
                                var finish = row.Get<TimeSheet, TimeSpan>(x => x.Finish, true);

                                // A row with a zero finish sets sRfinish to zero, so later rows
                                // skip the finish check and no early finish is reported; Finish
                                // keeps whatever earlier rows set.
                                if (finish.Ticks == 0)
                                {
                                    sRfinish = new TimeSpan(0);
                                    rFinish2 = null;
                                }
                                else if (finish > rFinish)
                                {
                                    rFinish = finish;

                                    // Keeps the latest finish and flags it as early only while it
                                    // is before the rostered finish; for example, with a 17:00
                                    // roster and a latest finish of 16:30, rFinish2 becomes 16:30.
                                    if (rFinish < sRfinish)
                                        rFinish2 = rFinish2 == null || rFinish > rFinish2 ? rFinish : rFinish2;
                                    else
                                        rFinish2 = null;

                                    Finish = createdBy.Equals(user) ? "" : createdBy;
                                }
                            }
                        }
                        leave = String.Join(",", leaves);

                        // An employee is added only when there is leave, a late start, an early
                        // finish or another user's entry to show.
                        if (!string.IsNullOrEmpty(leave) || rStart2 != null || rFinish2 != null || !string.IsNullOrEmpty(Start) || !string.IsNullOrEmpty(Finish))
                            report.Rows.Add(empid, name, leave, rStart2, rFinish2, Start, Finish);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the error and falls through, so the grid is still rebound with whatever
                // rows were built.
                Logger.Send(LogType.Error, "", string.Format("*** Unknown Error: {0}\n{1}", e.Message, e.StackTrace));
            }
            // Dispatcher.Invoke runs the rebinding on the control's UI thread, since ProcessData
            // is reached from query callbacks.
            Dispatcher.Invoke(() => Report.ItemsSource = report);
        }
    }
}
