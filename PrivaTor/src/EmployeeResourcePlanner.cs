/*
 * Enumerates a resource planner's day or week view and its two colouring schemes.
 */
using Selnoto.Classes;
using ObmeLor.Core;

namespace PrivaTor
{
    public enum EmployeeResourcePlannerViewType
    {
        Day,
        Week,

    }
    

    public enum EmployeeResourcePlannerColourMode
    {
        AssignmentColours,
        JobColours,
    }
}
