/*
 * Joins one Role to one Employee as a persistent many-to-many record, with access governed by
 * Employee view and edit permissions. Employee and Role store their links in the named value store
 * and raise change notifications only when the value differs. EmployeeLink and RoleLink are
 * obsolete aliases whose getters read straight from Employee and Role.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Employee))]
    [EntitySecurity(typeof(CanView<Employee>), typeof(CanEdit<Employee>), typeof(CanEdit<Employee>))]
    public class EmployeeRole : Entity, IPersistent, IRemotable, IManyToMany<Role, Employee>, ILicense<CoreLicense>
    {

        /// <summary>
        /// The relationship is declared with DeleteAction.SetNull, which names what happens to this
        /// reference when the linked employee is removed.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public EmployeeLink Employee
        {
            get { return GetValue<EmployeeLink>("Employee"); }
            set
            {
                // Object.Equals accepts null on either side, so clearing a link that is already
                // empty returns without notifying.
                if (Object.Equals(value, Employee))
                {
                    return;
                }

                var before = Employee;
                SetValue<EmployeeLink>("Employee", value);
                OnPropertyChanged("Employee", before, Employee);
            }
        }

        [Obsolete("Replaced by Employee")]
        [ObsoleteProperty("Employee")]
        public EmployeeLink EmployeeLink
        {
            // Reads the same stored value as Employee, so code still using this name sees the
            // current employee.
            get { return Employee; }
            set
            {
                if (Object.Equals(EmployeeLink, value))
                {
                    return;
                }

                var before = EmployeeLink;
                OnPropertyChanged("EmployeeLink", before, EmployeeLink);
            }
        }

        [EntityRelationship(DeleteAction.SetNull)]
        public RoleLink Role
        {
            get { return GetValue<RoleLink>("Role"); }
            set
            {
                if (Object.Equals(value, Role))
                {
                    return;
                }

                var before = Role;
                SetValue<RoleLink>("Role", value);
                OnPropertyChanged("Role", before, Role);
            }
        }

        [Obsolete("Replaced by Role")]
        [ObsoleteProperty("Role")]
        public RoleLink RoleLink
        {
            get { return Role; }
            set
            {
                if (Object.Equals(RoleLink, value))
                {
                    return;
                }

                var before = RoleLink;
                OnPropertyChanged("RoleLink", before, RoleLink);
            }
        }


    }

}
