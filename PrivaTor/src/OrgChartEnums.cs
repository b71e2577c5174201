/*
 * Enumerates org chart orientations and whether the chart is laid out by employee, position or
 * role.
 */
using ObmeLor.Core;

namespace PrivaTor
{
    public enum OrgChartAppearance
    {
        Vertical,
        Horizontal,
        Radial
    }
    public enum OrgChartLayout
    {
        Employee,
        Position,
        Role
    }
    
}
