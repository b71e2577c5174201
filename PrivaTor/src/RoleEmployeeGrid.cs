/*
 * Many-to-many grid linking employees to roles, turning on record count, adding and deleting rows,
 * column selection and multi-select.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;

namespace PrivaTor
{
    public class RoleEmployeeGrid: DynamicManyToManyGrid<EmployeeRole, Role>
    {
        protected override void DoReconfigure(DynamicGridOptions options)
        {
            base.DoReconfigure(options);
            options.RecordCount = true;
            options.AddRows = true;
            options.DeleteRows = true;
            options.SelectColumns = true;
            options.MultiSelect = true;
        }
    }
}
