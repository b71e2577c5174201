/*
 * Lists one employee's job assignments as a cross-join grid, linking each JobEmployee to its
 * employee by ID. The columns show job number, job name, induction date and active flag. A toolbar
 * button flips the _activeonly flag. While that flag is set, Reload adds a filter to the caller's
 * criteria before handing the load to the base grid, so only active assignments on jobs whose
 * status is active are fetched.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Controls;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using System.Threading;

namespace PrivaTor
{
    public class EmployeeJobGrid : DynamicCrossJoinGrid<JobEmployee, Employee>
    {
        private Button _status;

        /// <summary>
        /// JobEmployee rows are matched to the left Employee by comparing Employee.ID here against
        /// the ID chosen by LeftProperty.
        /// </summary>
        public override Expression<Func<JobEmployee, Guid>> LeftMapping => x => x.Employee.ID;

        public override Expression<Func<Employee, Guid>> LeftProperty => x =>x.ID;

        /// <summary>
        /// Starts true, so the first load is filtered, which matches the constructor's initial
        /// "Show All" label.
        /// </summary>
        private bool _activeonly = true;

        public EmployeeJobGrid()
        {
            _status = AddButton("Show All", null, ToggleActive);
            _status.Width = 80;
        }

        public override DynamicGridColumns GenerateColumns()
        {
            var result = new DynamicGridColumns();
            result.Add<JobEmployee>(x => x.Job.JobNumber, 70, "Job", "", Alignment.MiddleRight);
            result.Add<JobEmployee>(x => x.Job.Name, 0, "Job Name", "", Alignment.MiddleCenter);
            result.Add<JobEmployee>(x => x.Inducted, 70, "Inducted", "dd MMM yy", Alignment.MiddleRight);
            result.Add<JobEmployee>(x => x.Active, 25, "Act", "", Alignment.MiddleRight);
            return result;
        }

        private bool ToggleActive(Button arg1, CoreRow[] arg2)
        {
            _activeonly = !_activeonly;
            // The label names the mode the next click switches to, so it reads "Show All" while
            // filtering and "Active Only" while not.
            UpdateButton(_status, null, _activeonly ? "Show All" : "Active Only");
            return true;
        }

        protected override void Reload(Filters<JobEmployee> criteria, Columns<JobEmployee> columns, ref SortOrder<JobEmployee> sort, CancellationToken token, Action<CoreTable, Exception> action)
        {
            if (_activeonly)
            {
                // Both conditions must hold, the assignment's own Active flag and its job status's
                // Active flag. The filter is added to the incoming criteria, so it narrows
                // whatever filters are already there.
                criteria.Add(Filter<JobEmployee>
                    .Where(x => x.Active)
                    .IsEqualTo(true)
                    .And(x => x.Job.JobStatus.Active)
                    .IsEqualTo(true));
            }
            base.Reload(criteria, columns, ref sort, token, action);
        }
    }
}
