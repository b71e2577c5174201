/*
 * Enumerates an employee planner's ordering modes and its two column layouts.
 */
using ObmeLor.Core;

namespace PrivaTor
{
    public enum EmployeePlannerOrderingMode
    {
        Default,
        EmployeeGroups,        
    }

    public enum EmployeePlannerDisplayMode
    {
        EmployeeColumns,
        DateColumns
    }
}
