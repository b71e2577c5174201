/*
 * Stores direct many-to-many assignments of data-entry tags to employees. It also implements
 * IDataEntryTagDistributionEmployee, so it has the same Tag and Employee shape as the role-derived
 * tag-employee entity. Each setter skips equal values and then raises a change notification
 * carrying the old and new link.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// The delete permission reuses CanEdit of DataEntryTag, so anyone allowed to edit tags can
    /// also remove an assignment.
    /// </summary>
    [EntitySecurity(CanView = typeof(CanView<DataEntryTag>), CanEdit = typeof(CanEdit<DataEntryTag>), CanDelete = typeof(CanEdit<DataEntryTag>))]
    public class DataEntryTagEmployee: Entity, IRemotable, IPersistent, IManyToMany<DataEntryTag, Employee>, IDataEntryTagDistributionEmployee, ILicense<DataEntryLicense>
    {
        [EntityRelationship(DeleteAction.SilentCascade)]
        public DataEntryTagLink Tag
        {
            get => GetValue(ref _tag);
            set
            {
                if (Equals(_tag, value))
                    return;
                var oldValue = Tag;
                SetValue(ref _tag, value);
                OnPropertyChanged(nameof(Tag), oldValue, Tag);
            }
        }

        private DataEntryTagLink _tag;

        /// <summary>
        /// Both links carry the same SilentCascade delete action.
        /// </summary>
        [EntityRelationship(DeleteAction.SilentCascade)]
        public EmployeeLink Employee
        {
            get => GetValue(ref _employee);
            set
            {
                if (Equals(_employee, value))
                    return;
                var oldValue = Employee;
                SetValue(ref _employee, value);
                OnPropertyChanged(nameof(Employee), oldValue, Employee);
            }
        }

        private EmployeeLink _employee;
    }
}
