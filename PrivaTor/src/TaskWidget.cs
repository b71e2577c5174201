/*
 * Builds a per-employee summary of Kanban task counts for a chosen Date and, optionally, a
 * GroupID, and shows it in the Report grid. Setting either property, or calling Refresh, runs
 * LoadTasks, which clears the grid and queries asynchronously for tasks that are open and belong
 * to active employees on that date. The query callback stores the table in tasks, and CheckData
 * passes it to ProcessData, which rebuilds the shared report DataTable and rebinds it through
 * Dispatcher.Invoke. The report's columns and its primary key on ID are set once in the
 * constructor and reused on every load.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Selnoto.Classes;
using Syncfusion.Data.Extensions;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.Properties;
using System.Windows;
using Syncfusion.UI.Xaml.Grid;
using PrivaTor;
using System.Linq.Expressions;
using Syncfusion.Windows.Shared;
using System.Data;

namespace PrivaTor
{
    public class TaskWidgetProperties: IUserConfigurationSettings, IDashboardProperties
    {
        
    }

    public class TaskWidgetElement: DashboardElement<TaskWidget, WidgetGroups.Common, TaskWidgetProperties>
    {
    }

    public partial class TaskWidget : UserControl, IDashboardWidget<WidgetGroups.Common, TaskWidgetProperties>
    {
        private CoreTable? tasks;
        /// <summary>
        /// Both property setters reload at once, so setting Date and then GroupID issues two
        /// queries.
        /// </summary>
        private DateTime _date = DateTime.Today;
        public DateTime Date { get => _date; 
            set { _date = value; 
                LoadTasks(); } }

        /// <summary>
        /// CoreUtils.FullGuid stands for no group filter; LoadTasks adds a group condition only
        /// when GroupID differs from it.
        /// </summary>
        private Guid _groupid = CoreUtils.FullGuid;
        public Guid GroupID { get => _groupid; 
            set { _groupid = value;
                LoadTasks();
            } }

        private readonly DataTable report = new DataTable();

        public TaskWidget()
        {
            this.InitializeComponent();
            report.Columns.Add("ID", typeof(Guid));
            report.Columns.Add("Name", typeof(string));
            report.Columns.Add("Current", typeof(Int32));
            report.Columns.Add("Others", typeof(Int32));
            report.Columns.Add("New", typeof(Int32));
            report.Columns.Add("Closed", typeof(Int32));
            report.Columns.Add("Overdue", typeof(Int32));
            // The primary key on ID lets ProcessData use Rows.Find to skip an employee who already
            // has a row.
            report.PrimaryKey  = new DataColumn[] { report.Columns[0] };
        }

        public TaskWidgetProperties Properties { get; set; }

        public event LoadSettings<TaskWidgetProperties> LoadSettings;

        public event SaveSettings<TaskWidgetProperties> SaveSettings;

        public void Setup()
        {
        }

        public void Refresh()
        {
            LoadTasks();
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }

        private void LoadTasks()
        {
            // The grid is unbound first so it shows nothing while the query is pending;
            // ProcessData refills and rebinds the report afterwards.
            Report.ItemsSource = null;
            tasks = null;

            // Takes tasks created up to the start of the day after Date. With Date at midnight,
            // the limit is midnight of the following day.
            var filter = Filter<Kanban>.Where(x => x.Created).IsLessThanOrEqualTo(Date.AddDays(1));
            // The employee must have started by Date and not finished before it; a MinValue start
            // or finish date means that side has no limit.
            filter.Ands.Add(Filter<Kanban>.Where(x => x.Employee.StartDate).IsEqualTo(DateTime.MinValue)
                .Or(x => x.Employee.StartDate).IsLessThanOrEqualTo(Date));
            filter.Ands.Add(Filter<Kanban>.Where(x => x.Employee.FinishDate).IsEqualTo(DateTime.MinValue)
                .Or(x => x.Employee.FinishDate).IsGreaterThanOrEqualTo(Date));

            // The task must still be open on Date, so Completed and Closed must each be unset or
            // on or after Date.
            filter.Ands.Add(Filter<Kanban>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue)
                .Or(x => x.Completed).IsGreaterThanOrEqualTo(Date));
            filter.Ands.Add(Filter<Kanban>.Where(x => x.Closed).IsEqualTo(DateTime.MinValue)
                .Or(x => x.Closed).IsGreaterThanOrEqualTo(Date));

            // The group condition matches tasks whose employee's group ID, or whose manager ID,
            // equals GroupID.
            if(!_groupid.Equals(CoreUtils.FullGuid))
                filter.Ands.Add(Filter<Kanban>.Where(x => x.Employee.Group.ID).IsEqualTo(_groupid)
                    .Or(x => x.Manager.ID).IsEqualTo(_groupid));
            
            // The results are ordered by employee name, so report rows appear in that order. The
            // callback stores the table and triggers processing.
            new Client<Kanban>().Query(
                filter,
                null,
                new SortOrder<Kanban>(x => x.Employee.Name),
                CoreRange.All, (o, e) =>
            {
                tasks = o;
                CheckData();
            });
        }

        private void CheckData()
        {
            if (tasks is not null)
                ProcessData();
        }
        
        private void ProcessData()
        {
            
            try
            {
                report.Rows.Clear();
                // There is one report row per employee: the first task that names an employee
                // builds that employee's row, and Find skips the employee on any later task.
                foreach (var task in tasks.Rows)
                {
                    var empid = task.Get<Kanban, Guid>(x => x.Employee.ID);
                    // Tasks without a valid employee link contribute no row of their own.
                    var valid = Entity.IsEntityLinkValid<Kanban, EmployeeLink>(x => x.Employee, task);
                    if (!valid) continue;
                    var empname = task.Get<Kanban, string>(x => x.Employee.Name);
                    
                    if (report.Rows.Find(empid) != null) continue;
                    // All tasks assigned to or managed by this employee.
                    var empTasks = tasks.Rows.Where(r => r.Get<Kanban, Guid>(c=>c.Employee.ID).Equals(empid)
                        || r.Get<Kanban, Guid>(c=>c.Manager.ID).Equals(empid));

                    // Counters start as null and become 1 on their first match, so a count with no
                    // matching task has no number rather than 0.
                    int? currents = null, others = null, news = null, completes = null, overdues = null;
                    foreach (var etask in empTasks)
                    {
                        var taskemp = etask.Get<Kanban, Guid>(x => x.Employee.ID);
                        var taskman = etask.Get<Kanban, Guid>(x => x.Manager.ID);
                        var taskcre = etask.Get<Kanban, DateTime>(x => x.Created).Date;
                        var taskcom = etask.Get<Kanban, DateTime>(x => x.Completed).Date;
                        // When Completed is unset, Closed is used instead, so a closed task counts
                        // as finished on its close date and is never overdue.
                        if (CoreUtils.IsEmpty(taskcom))
                            taskcom = etask.Get<Kanban, DateTime>(x => x.Closed).Date;
                        var taskupd = etask.Get<Kanban, DateTime>(x => x.DueDate).Date;

                        if (taskemp.Equals(empid))
                        {
                            currents = (currents ?? 0) + 1;
                        }
                        
                        // Others counts tasks this employee manages but that are assigned to
                        // someone else.
                        if (taskman.Equals(empid) && !taskemp.Equals(empid))
                        {
                            others = (others ?? 0) + 1;
                        }

                        // A task created on Date counts as new; one completed or closed on Date
                        // counts as closed, and both must be assigned to this employee.
                        if (taskcre.Equals(_date) && taskemp.Equals(empid))
                        {
                            news = (news ?? 0) + 1;
                        }

                        if (taskcom.Equals(_date) && taskemp.Equals(empid))
                        {
                            completes = (completes ?? 0) + 1;
                        }

                        // With Date today, an employee's task due yesterday and neither completed
                        // nor closed adds 1 to Overdue.
                        if (taskupd < _date && CoreUtils.IsEmpty(taskcom) && taskemp.Equals(empid))
                        {
                            overdues = (overdues ?? 0) + 1;
                        }
                        
                    }

                    if (currents.HasValue || others.HasValue || news.HasValue || completes.HasValue || overdues.HasValue)
                        report.Rows.Add(empid, empname, currents, others, news, completes, overdues);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the grid is still rebound with whatever rows were added
                // before the failure.
                Logger.Send(LogType.Error, "", $"*** Unknown Error: {ex.Message}\n{ex.StackTrace}");
            }

            // Dispatcher.Invoke sets ItemsSource on the control's own thread.
            Dispatcher.Invoke(() =>
            {
                Report.ItemsSource = report;
            });
        }
    }
}
