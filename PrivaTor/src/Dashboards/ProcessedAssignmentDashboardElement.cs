/*
 * Binds ProcessedAssignmentDashboard, Maintanence and ProcessedAssignmentDashboardProperties as
 * DashboardElement type arguments; adds nothing else.
 */
using PrivaTor.WidgetGroups;
namespace PrivaTor.Dashboards;

public class ProcessedAssignmentDashboardElement : DashboardElement<ProcessedAssignmentDashboard, Maintanence, ProcessedAssignmentDashboardProperties>
{
    public ProcessedAssignmentDashboardElement() : base()
    {
    }
}
