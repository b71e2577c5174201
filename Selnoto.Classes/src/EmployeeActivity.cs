/*
 * Builds an entity that pairs each employee with each activity they reach through their roles. The
 * cross generator matches EmployeeRole rows to RoleActivity rows on their shared role ID. It takes
 * the employee ID from the left side and the activity ID from the right, and maps them onto the
 * Employee and Activity links of IEmployeeActivity. Distinct is requested, and the
 * employee/activity pair forms the row identity. EmployeeActivity holds the two links with change
 * notification, and the lookup orders rows by employee code, then activity code.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeActivityCrossGenerator : AutoEntityCrossGenerator<IEmployeeActivity, EmployeeRole, RoleActivity>
    {
        /// <summary>
        /// The employee ID is read from each EmployeeRole row; LeftMapping below writes it into the
        /// generated row's Employee.ID.
        /// </summary>
        public override Expression<Func<EmployeeRole, Guid>> LeftProperty
        {
            get
            {
                return x => x.Employee.ID;
            }
        }

        public override Expression<Func<IEmployeeActivity, Guid>> LeftMapping
        {
            get
            {
                return x => x.Employee.ID;
            }
        }

        /// <summary>
        /// LeftLink and RightLink both select Role.ID, so an EmployeeRole row pairs with every
        /// RoleActivity row for the same role. Example: employee E holds roles R1 and R2, R1 grants
        /// activities A and B, and R2 grants B; the join yields (E,A), (E,B), (E,B).
        /// </summary>
        public override Expression<Func<EmployeeRole, Guid>> LeftLink
        {
            get
            {
                return x => x.Role.ID;
            }
        }

        public override Expression<Func<RoleActivity, Guid>> RightProperty
        {
            get
            {
                return x => x.Activity.ID;
            }
        }

        public override Expression<Func<IEmployeeActivity, Guid>> RightMapping
        {
            get
            {
                return x => x.Activity.ID;
            }
        }

        public override Expression<Func<RoleActivity, Guid>> RightLink
        {
            get
            {
                return x => x.Role.ID;
            }
        }

        /// <summary>
        /// In the example above, the distinct setting reduces the result to (E,A) and (E,B).
        /// Repeated pairs would otherwise share the identity defined by IDColumns.
        /// </summary>
        public override bool Distinct => true;

        /// <summary>
        /// The identity is the employee ID plus the activity ID; neither one alone is unique,
        /// because an employee has many activities and an activity has many employees.
        /// </summary>
        public override Column<IEmployeeActivity>[] IDColumns
        {
            get
            {
                return new[]
                {
                    new Column<IEmployeeActivity>(x => x.Employee.ID),
                    new Column<IEmployeeActivity>(x => x.Activity.ID)
                };
            }
        }
    }

    [UserTracking(typeof(Employee))]
    [AutoEntity(typeof(EmployeeActivityCrossGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Employee>),
                    CanEdit = typeof(CanEdit<Employee>),
                    CanDelete = typeof(CanEdit<Employee>))]
    public class EmployeeActivity : Entity, IRemotable, IPersistent, IEmployeeActivity
    {
        private EmployeeLink _employee;
        public EmployeeLink Employee
        {
            get
            {
                return GetValue(ref _employee);
            }
            set
            {
                // Assigning an equal link returns early, so no change notification is raised.
                if (Equals(_employee, value))
                {
                    return;
                }
                // The old value is captured through the getter before SetValue, so the
                // notification reports both the previous and the new link.
                var oldvalue = Employee;
                SetValue(ref _employee, value);
                OnPropertyChanged(nameof(Employee), oldvalue, Employee);
            }
        }

        private ActivityLink _activity;
        public ActivityLink Activity
        {
            get
            {
                return GetValue(ref _activity);
            }
            set
            {
                if (Equals(_activity, value))
                {
                    return;
                }
                var oldvalue = Activity;
                SetValue(ref _activity, value);
                OnPropertyChanged(nameof(Activity), oldvalue, Activity);
            }
        }
    }

    public class EmployeeActivityLookups : EntityLookup<EmployeeActivity>
    {
        /// <summary>
        /// The lookup shows the ID and the visible columns.
        /// </summary>
        public override Columns<EmployeeActivity> DefineColumns() => new Columns<EmployeeActivity>(ColumnTypeFlags.DefaultVisible);

        public override Filter<EmployeeActivity> DefineFilter() => null;

        public override SortOrder<EmployeeActivity> DefineSortOrder()
        {
            // Rows for the same employee sit together, ordered by activity code within each
            // employee.
            return new SortOrder<EmployeeActivity>(x => x.Employee.Code).ThenBy(x => x.Activity.Code);
        }
    }
}
