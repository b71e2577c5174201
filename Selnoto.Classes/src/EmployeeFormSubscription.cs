/*
 * Stores a direct link between one employee and one digital form. It is a one-to-many child of
 * Employee, shown as "Digital Form Subscriptions", and requires DigitalFormsLicense. It has no
 * AutoEntity generator, unlike the role-derived EmployeeDigitalForm rows. Each setter ignores an
 * unchanged link and otherwise notifies with the old and new values.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(
        CanView = typeof(CanView<Employee>),
        CanEdit = typeof(CanEdit<Employee>),
        CanDelete = typeof(CanEdit<Employee>)
    )]
    [Caption("Digital Form Subscriptions")]
    public class EmployeeFormSubscription : Entity, IRemotable, IPersistent, IOneToMany<Employee>, ILicense<DigitalFormsLicense>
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
                var oldValue = Employee;
                SetValue(ref _employee, value);
                OnPropertyChanged(nameof(Employee), oldValue, Employee);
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
                if (Equals(_form, value))
                {
                    return;
                }
                // The old value is read through the getter before SetValue so the notification
                // reports both links.
                var oldValue = Form;
                SetValue(ref _form, value);
                OnPropertyChanged(nameof(Form), oldValue, Form);
            }
        }
    }
}
