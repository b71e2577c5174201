/*
 * Entity pairing a data-entry tag with an employee, bound through its AutoEntity attribute to
 * DataEntryTagDistributionUnionGenerator. Viewing and editing use DataEntryTag's permission
 * checks, and deleting also uses the edit check. Each setter returns early on an equal value,
 * stores the new link, and raises a change notification with the old and new values.
 */
namespace Selnoto.Classes;

using ObmeLor.Core;
using System.Linq.Expressions;

[AutoEntity(typeof(DataEntryTagDistributionUnionGenerator))]
[EntitySecurity(CanView = typeof(CanView<DataEntryTag>), CanEdit = typeof(CanEdit<DataEntryTag>), CanDelete = typeof(CanEdit<DataEntryTag>))]
public class DataEntryTagDistributionEmployee : Entity, IRemotable, IPersistent, IDataEntryTagDistributionEmployee, ILicense<DataEntryLicense>
{
    private EmployeeLink _employee;
    
    public EmployeeLink Employee
    {
        get => GetValue(ref _employee);
        set
        {
            // Returning here means that assigning the same link again raises no change
            // notification.
            if (Equals(_employee, value))
                return;
            // The old and new values are read through the getter rather than the field, so the
            // notification reports what GetValue yields.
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

    public DataEntryTagDistributionEmployee()
    {
    }
}
