/*
 * Builds an entity that pairs each employee with each digital form assigned to one of their roles.
 * The cross generator joins EmployeeRole to RoleForm on role ID and maps the employee and form IDs
 * onto IEmployeeDigitalForm. Distinct is requested and the two IDs make up the identity.
 * EmployeeDigitalForm holds the two links with change notification. DigitalFormEmployeeLookup
 * queries these rows to limit which forms can be picked for an employee.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeDigitalFormCrossGenerator : AutoEntityCrossGenerator<IEmployeeDigitalForm, EmployeeRole, RoleForm>
    {
        /// <summary>
        /// The employee ID comes from the EmployeeRole side; LeftMapping writes it into
        /// Employee.ID.
        /// </summary>
        public override Expression<Func<EmployeeRole, Guid>> LeftProperty
        {
            get
            {
                return x => x.Employee.ID;
            }
        }

        public override Expression<Func<IEmployeeDigitalForm, Guid>> LeftMapping
        {
            get
            {
                return x => x.Employee.ID;
            }
        }

        public override Expression<Func<EmployeeRole, Guid>> LeftLink
        {
            get
            {
                // LeftLink and RightLink (below) both select Role.ID, which is the join key
                // between the two tables.
                return x => x.Role.ID;
            }
        }

        public override Expression<Func<RoleForm, Guid>> RightProperty
        {
            get
            {
                // The form ID comes from the RoleForm side; RightMapping writes it into Form.ID.
                return x => x.Form.ID;
            }
        }

        public override Expression<Func<IEmployeeDigitalForm, Guid>> RightMapping
        {
            get
            {
                return x => x.Form.ID;
            }
        }

        public override Expression<Func<RoleForm, Guid>> RightLink
        {
            get
            {
                return x => x.Role.ID;
            }
        }

        /// <summary>
        /// A form reached through two roles would otherwise produce two rows with the same
        /// employee/form identity.
        /// </summary>
        public override bool Distinct => true;

        /// <summary>
        /// The identity is the employee ID plus the form ID.
        /// </summary>
        public override Column<IEmployeeDigitalForm>[] IDColumns
        {
            get
            {
                return new[]
                {
                    new Column<IEmployeeDigitalForm>(x => x.Employee.ID),
                    new Column<IEmployeeDigitalForm>(x => x.Form.ID)
                };
            }
        }
    }

    [UserTracking(typeof(Employee))]
    [AutoEntity(typeof(EmployeeDigitalFormCrossGenerator))]
    [EntitySecurity(CanView = typeof(CanView<Employee>),
                    CanEdit = typeof(CanEdit<Employee>),
                    CanDelete = typeof(CanEdit<Employee>))]
    public class EmployeeDigitalForm : Entity, IRemotable, IPersistent, IEmployeeDigitalForm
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
                if (Equals(_employee, value))
                {
                    return;
                }
                // The old value is read before SetValue so the notification carries both links.
                var oldvalue = Employee;
                SetValue(ref _employee, value);
                OnPropertyChanged(nameof(Employee), oldvalue, Employee);
            }
        }

        private DigitalFormLink _form;
        public DigitalFormLink Form
        {
            get
            {
                return GetValue(ref _form);
            }
            set
            {
                // Assigning an equal link returns early, so no change notification is raised.
                if (Equals(_form, value))
                {
                    return;
                }
                var oldvalue = Form;
                SetValue(ref _form, value);
                OnPropertyChanged(nameof(Form), oldvalue, Form);
            }
        }
    }
}
