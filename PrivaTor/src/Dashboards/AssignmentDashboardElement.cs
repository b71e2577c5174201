/*
 * Binds AssignmentDashboard, Maintanence and AssignmentDashboardProperties as DashboardElement
 * type arguments; adds nothing else.
 */
using PrivaTor.WidgetGroups;
namespace PrivaTor.Dashboards;

public class AssignmentDashboardElement : DashboardElement<AssignmentDashboard, Maintanence, AssignmentDashboardProperties>
{
    public AssignmentDashboardElement() : base()
    {
    }
}
