using System;
using System.Linq.Expressions;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class WindowTrackerSetupGrid : DynamicDataGrid<WindowTracker>
    {
        public Guid EmployeeID { get; set; }

        /// <summary>
        /// Always limits the query to the current EmployeeID's trackers, whatever the caller's
        /// filter. Guid.Empty matches only trackers with no employee.
        /// </summary>
        protected override void Reload(Filters<WindowTracker> criteria, Columns<WindowTracker> columns,
            ref SortOrder<WindowTracker> sort, System.Threading.CancellationToken token, Action<CoreTable, Exception> action)
        {
            criteria.Add(FilterBuilder.IsEqualTo(Filter<WindowTracker>.Where(x => x.Employee.ID), EmployeeID));
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
