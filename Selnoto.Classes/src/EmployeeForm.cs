/*
 * Defines the employee digital form instance and the lookups that limit which DigitalForm records
 * can be chosen. The employee lookup starts from the shared lookup filter for EmployeeForm.Form,
 * or from all forms if that returns null. It then restricts the result to forms assigned to each
 * given employee. The form lookup ignores its items and allows only active forms whose AppliesTo
 * is "Employee".
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class EmployeeForm : FixedEntityForm<Employee, EmployeeLink, EmployeeForm>, IDigitalForm<Employee>
    {
        public override string AutoIncrementPrefix() => "EF";
    }
    
    public class DigitalFormEmployeeLookup : LookupDefinitionGenerator<DigitalForm, Employee>
    {
        public override Filter<DigitalForm> DefineFilter(Employee[] items)
        {
            // An empty collection expression is passed as the extra argument. The ?? operator
            // falls back to a filter that matches every form.
            var result = LookupFactory.DefineLookupFilter<EmployeeForm, DigitalForm, DigitalFormLink>(x => x.Form, []) ??
                         new Filter<DigitalForm>().All();
            
            foreach (var item in items)
            {
                // Each pass ANDs another "ID in this employee's EmployeeDigitalForm form IDs"
                // condition onto result. With several employees, a form must be assigned to all of
                // them. With no employees, result is returned unchanged.
                FilterBuilder.InQuery(result.And(x => x.ID), 
                    FilterBuilder.IsEqualTo(
                        Filter<EmployeeDigitalForm>.Where(x => x.Employee.ID), item.ID),
                    x => x.Form.ID);
            }

            return result;
        }

        public override Columns<Employee> DefineFilterColumns()
        {
            // DefineFilter reads only item.ID, so the ID is the only column that needs loading.
            return Columns.None<Employee>().Add(x => x.ID);
        }
    }
    
    public class DigitalFormEmployeeFormLookup : LookupDefinitionGenerator<DigitalForm, EmployeeForm>
    {
        public override Filter<DigitalForm> DefineFilter(EmployeeForm[] items)
        {
            // The filter does not depend on the items, which is why DefineFilterColumns below
            // requests no columns.
            return FilterBuilder.IsEqualTo(
                    FilterBuilder.IsEqualTo(Filter<DigitalForm>.Where(x => x.Active), true).And(x => x.AppliesTo),
                    "Employee");
        }

        public override Columns<EmployeeForm> DefineFilterColumns()
        {
            return Columns.None<EmployeeForm>();
        }
    }
    
    public class EmployeeFormLookups : DigitalFormInstanceLookups<Employee, EmployeeLink, EmployeeForm>
    {
        
    }
}
