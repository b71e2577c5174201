/*
 * Registers JobResourcePlannerDashboard as a dashboard element in the Projects widget group, using
 * JobResourcePlannerProperties for its settings.
 */
using System.Windows;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class JobPlannerByJobElement : DashboardElement<PrivaTor.JobResourcePlannerDashboard, PrivaTor.WidgetGroups.Projects, JobResourcePlannerProperties>
    {
        public JobPlannerByJobElement()
        {
            
        }
    }
}
