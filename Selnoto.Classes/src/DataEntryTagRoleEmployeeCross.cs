/*
 * Derives tag-employee pairs through roles: a DataEntryTagRole row and an EmployeeRole row are
 * matched when their Role IDs are equal. The tag ID from the left row and the employee ID from the
 * right row then fill the Tag and Employee of an IDataEntryTagDistributionEmployee.
 * DataEntryTagRoleEmployee is the entity bound to this generator, and its rows are identified by
 * the tag ID and employee ID together.
 */
using System;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Example: tag T assigned to role R and employee E holding role R give the pair (T, E).
    /// </summary>
    public class DataEntryTagRoleEmployeeCrossGenerator : AutoEntityCrossGenerator<IDataEntryTagDistributionEmployee, DataEntryTagRole, EmployeeRole>
    {
        /// <summary>
        /// The left value is the tag ID, and it is paired with the Tag.ID of the result.
        /// </summary>
        public override Expression<Func<DataEntryTagRole, Guid>> LeftProperty => x => x.Tag.ID;
        public override Expression<Func<IDataEntryTagDistributionEmployee, Guid>> LeftMapping => x => x.Tag.ID;
        /// <summary>
        /// LeftLink and RightLink both select Role.ID, which is the shared key that joins the two
        /// sides.
        /// </summary>
        public override Expression<Func<DataEntryTagRole, Guid>> LeftLink => x => x.Role.ID;

        public override Expression<Func<EmployeeRole, Guid>> RightProperty => x => x.Employee.ID;
        public override Expression<Func<IDataEntryTagDistributionEmployee, Guid>> RightMapping => x => x.Employee.ID;
        public override Expression<Func<EmployeeRole, Guid>> RightLink => x => x.Role.ID;

        /// <summary>
        /// This is enabled for an employee who reaches a tag through two roles, for example roles
        /// R1 and R2 both tagged T, which would otherwise give (T, E) twice.
        /// </summary>
        public override bool Distinct => true;

        /// <summary>
        /// Neither ID alone is unique, because one tag reaches many employees and one employee many
        /// tags, so the two IDs form the identity together.
        /// </summary>
        public override ObmeLor.Core.Column<IDataEntryTagDistributionEmployee>[] IDColumns => new ObmeLor.Core.Column<IDataEntryTagDistributionEmployee> [] {
            new Column<IDataEntryTagDistributionEmployee>(x=>x.Tag.ID),
            new Column<IDataEntryTagDistributionEmployee>(x=>x.Employee.ID)
        };
    }


    /// <summary>
    /// The security settings match the direct tag-employee and tag-role entities, so every
    /// tag-employee source is governed by the same permissions.
    /// </summary>
    [AutoEntity(typeof(DataEntryTagRoleEmployeeCrossGenerator))]
    [EntitySecurity(CanView = typeof(CanView<DataEntryTag>), CanEdit = typeof(CanEdit<DataEntryTag>), CanDelete = typeof(CanEdit<DataEntryTag>))]
    public class DataEntryTagRoleEmployee: Entity, IRemotable, IPersistent, IDataEntryTagDistributionEmployee, ILicense<DataEntryLicense>
    {
        private EmployeeLink _employee;
        
        public EmployeeLink Employee
        {
            get => GetValue(ref _employee);
            set
            {
                if (Equals(_employee, value))
                    return;
                EmployeeLink employee1 = this.Employee;
                this.SetValue(ref this._employee, value);
                EmployeeLink employee2 = this.Employee;
                this.OnPropertyChanged("Employee", employee1, employee2);
            }
        }

        private DataEntryTagLink _tag;

        public DataEntryTagLink Tag
        {
            get => GetValue(ref _tag);
            set
            {
                if (Equals(_tag, value))
                    return;
                DataEntryTagLink tag1 = this.Tag;
                this.SetValue(ref this._tag, value);
                DataEntryTagLink tag2 = this.Tag;
                this.OnPropertyChanged("Tag", tag1, tag2);
            }
        }
    }
}
