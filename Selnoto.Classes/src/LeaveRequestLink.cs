/*
 * Links a record to a leave request by its ID and carries the requesting employee, exposed both as
 * Employee and as the obsolete EmployeeLink alias that reads through to it.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class LeaveRequestLink : EntityLink<LeaveRequest>
    {
        private Guid FID;
        
        [LookupEditor(typeof(LeaveRequest), Editable =  Editable.Disabled)]
        public override Guid ID
        {
            get => GetValue(ref FID);
            set
            {
                // An unchanged value returns early, so no change notification is raised.
                if (FID == value)
                    return;
                
                // The old value is read before SetValue so the notification carries both the old
                // and the new ID.
                var x = ID;
                SetValue(ref FID, value);
                this.OnPropertyChanged(nameof(ID), x, ID);
            }
        }
        
        private EmployeeLink FEmployee;
        
        [NullEditor]
        public EmployeeLink Employee
        {
            get => GetValue(ref FEmployee);
            set
            {
                if (!Equals(FEmployee, value))
                {
                    var x = Employee;
                    var x2 = EmployeeLink;
                    SetValue(ref FEmployee, value);
                    // EmployeeLink only returns Employee, so its change is announced here too,
                    // keeping listeners of the old name in step.
                    this.OnPropertyChanged(nameof(EmployeeLink), x2, EmployeeLink);
                    this.OnPropertyChanged(nameof(Employee), x, Employee);
                }
            }
        }

        [NullEditor]
        [Obsolete("Replaced with Employee")]
        [ObsoleteProperty(nameof(Employee))]
        public EmployeeLink EmployeeLink
        {
            get => Employee;
            set
            {
                if (Equals(EmployeeLink, value))
                    return;

                var x = EmployeeLink;
                this.OnPropertyChanged(nameof(EmployeeLink), x, EmployeeLink);
            }
        }
    }
}
