/*
 * Binds EmployeeDashboard, HumanResources and EmployeeDashboardProperties together as one
 * dashboard element type.
 */
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards;

public class EmployeeDashboardElement : DashboardElement<EmployeeDashboard, HumanResources, EmployeeDashboardProperties>
{
}
