/*
 * Defines a callback for a planner's employee grid that takes an employee array, plus the planner
 * layouts and the assign or remove actions.
 */
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.WPF;


namespace PrivaTor
{
    public delegate void JobPlannerEmployeeGridAction(object sender, JobPlannerEmployee[] employee);


    public enum JobPlannerDisplayMode
    {
        JobColumns,
        DateColumns,        
    }

    public enum JobPlannerEmployeeAction
    {
        Assign,
        Remove,
    }
    
}
