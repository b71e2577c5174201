/*
 * Applies the generic entity form store to employee forms, adding nothing.
 */
using Selnoto.Classes;

namespace Selnoto.Stores
{
    public class EmployeeFormStore : EntityFormStore<EmployeeForm, Employee, EmployeeLink>
    {
    }
}
