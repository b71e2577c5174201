/*
 * A dashboard widget that lists Kanban tasks whose Completed date is unset, in a fixed set of five
 * columns. The widget's constructor starts the grid's first load straight after
 * InitializeComponent, and its Setup, Refresh and Shutdown are empty, so the widget itself asks
 * for data only when it is constructed. IncompleteTasksGrid clears the default options so that
 * only column selection is enabled. It adds the incomplete filter to the criteria of every reload
 * before delegating to the base.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PRS.Shared;
using PrivaTor.Properties;

namespace PrivaTor
{
    /// <summary>
    /// The class is empty, so the widget keeps no settings of its own.
    /// </summary>
    public class IncompleteTasksDashboardProperties: IUserConfigurationSettings, IDashboardProperties
    {
        
    }

    public class IncompleteTasksDashboardElement: DashboardElement<IncompleteTasksDashboard, WidgetGroups.Common, IncompleteTasksDashboardProperties>
    {
    }
    
    public partial class IncompleteTasksDashboard: UserControl, IDashboardWidget<WidgetGroups.Common, IncompleteTasksDashboardProperties>
    {
        public IncompleteTasksDashboard()
        {
            this.InitializeComponent();
            // Called after InitializeComponent, because Grid is the named element that
            // InitializeComponent creates.
            Grid.Refresh(true, true);
        }

        public IncompleteTasksDashboardProperties Properties { get; set; }

        public event LoadSettings<IncompleteTasksDashboardProperties> LoadSettings;

        public event SaveSettings<IncompleteTasksDashboardProperties> SaveSettings;

        /// <summary>
        /// A dashboard refresh leaves the grid exactly as the constructor loaded it.
        /// </summary>
        public void Refresh()
        {
        }

        public void Setup()
        {
        }

        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
        }
    }

    public class IncompleteTasksGrid : DynamicDataGrid<Kanban>, ISpecificGrid
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            // Clearing after the base call removes every option the base set, and only column
            // selection is then turned back on.
            options.Clear();
            options.SelectColumns = true;
        }

        protected override DynamicGridColumns LoadColumns()
        {
            DynamicGridColumns result = new DynamicGridColumns();
            result.Add<Kanban>(x => x.Number, 100, "Number", "", Alignment.MiddleLeft);
            result.Add<Kanban>(x => x.Title, 0, "Title", "", Alignment.MiddleLeft);
            result.Add<Kanban>(x => x.DueDate, 100, "DueDate", "", Alignment.MiddleCenter);
            result.Add<Kanban>(x => x.Status, 200, "Status", "", Alignment.MiddleLeft);
            result.Add<Kanban>(x => x.Employee.Name, 200, "Assigned To", "", Alignment.MiddleLeft);

            return result;
        }
        protected override void Reload(Filters<Kanban>? criteria, Columns<Kanban>? columns, ref SortOrder<Kanban>? sort, System.Threading.CancellationToken token, Action<CoreTable, Exception?>? action)
        {
            // A Completed value of MinValue marks a task as not yet done. The condition is
            // appended to the criteria passed in before the base query runs.
            criteria.Add(Filter<Kanban>.Where(x => x.Completed).IsEqualTo(DateTime.MinValue));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
