/*
 * Shows a cross tab with employees as rows, roles as columns and EmployeeRole links in the cells.
 * Two filter buttons each draw on global and user saved filter definitions for their entity. The
 * employee filter supplies the row filter and the role filter supplies the column filter. Column
 * headers show role codes, and rows show employee code and name.
 */
using System.Linq.Expressions;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using Selnoto.Classes;
using ObmeLor.Configuration;

namespace PrivaTor;

public class EmployeeRoleCrossTab: DynamicManyToManyCrossTab<EmployeeRole, Employee, Role>
{
    public DynamicGridFilterButtonComponent<Employee> EmployeeFilter { get; init; }
    public DynamicGridFilterButtonComponent<Role> RoleFilter { get; init; }

    public EmployeeRoleCrossTab()
    {
        EmployeeFilter = new DynamicGridFilterButtonComponent<Employee>(this,
            new GlobalConfiguration<CoreFilterDefinitions>("Employee"),
            new UserConfiguration<CoreFilterDefinitions>("Employee"))
        {
            ButtonText = "Employees"
        };

        RoleFilter = new DynamicGridFilterButtonComponent<Role>(this,
                new GlobalConfiguration<CoreFilterDefinitions>("Role"),
                new UserConfiguration<CoreFilterDefinitions>("Role"))
            { ButtonText = "Roles" };

        // The two filters trigger refreshes with different first arguments: false for the employee
        // filter and true for the role filter, which changes which role columns exist.
        EmployeeFilter.OnFilterRefresh += () => Refresh(false, true);
        RoleFilter.OnFilterRefresh += () => Refresh(true, true);
    }
    
    protected override Filter<Employee> RowFilter()
    {
        return EmployeeFilter.GetFilter();
    }

    protected override Filter<Role> ColumnFilter()
    {
        return RoleFilter.GetFilter();
    }

    protected override Columns<Role> LoadColumnColumns()
    {
        // Only the role Code is loaded for columns, because FormatColumnHeader reads nothing else.
        return Columns.None<Role>()
            .Add(x => x.Code);
    }

    protected override string FormatColumnHeader(CoreRow row)
    {
        return row.Get((Role x) => x.Code, true);
    }

    protected override SortOrder<Role> LoadColumnSort()
    {
        // Returning null sets no explicit sort order for the role columns.
        return null;
    }

    protected override DynamicGridColumns LoadRowColumns()
    {
        var result = new DynamicGridColumns();
        result.Add<Employee>(x => x.Code, 100, "Code");
        result.Add<Employee>(x => x.Name, 100, "Name");
        return result;
    }
}
