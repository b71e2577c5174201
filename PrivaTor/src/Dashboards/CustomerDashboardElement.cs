/*
 * Binds CustomerDashboard, Maintanence and CustomerDashboardProperties as DashboardElement type
 * arguments; adds nothing else.
 */
using PrivaTor.WidgetGroups;
namespace PrivaTor.Dashboards;

public class CustomerDashboardElement : DashboardElement<CustomerDashboard, Maintanence, CustomerDashboardProperties>
{
    public CustomerDashboardElement() : base()
    {
    }
}
