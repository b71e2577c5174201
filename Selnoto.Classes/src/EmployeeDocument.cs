/*
 * Declares documents attached to an employee; it adds no members and takes its security and user
 * tracking from Employee.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Employee>),
                    CanEdit = typeof(CanEdit<Employee>),
                    CanDelete = typeof(CanEdit<Employee>))]
    [UserTracking(typeof(Employee))]
    public class EmployeeDocument: EntityDocument<EmployeeLink>
    {
        
    }
}
