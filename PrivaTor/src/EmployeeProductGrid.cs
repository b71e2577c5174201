/*
 * One-to-many grid of an employee's products that hides the IDs of the issued and returned
 * movements.
 */
using Selnoto.Classes;

using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor;

public class EmployeeProductGrid : DynamicOneToManyGrid<Employee, EmployeeProduct>
{
    public EmployeeProductGrid()
    {
        HiddenColumns.Add(x => x.IssuedMovement.ID);
        HiddenColumns.Add(x => x.ReturnedMovement.ID);
    }
    
}
