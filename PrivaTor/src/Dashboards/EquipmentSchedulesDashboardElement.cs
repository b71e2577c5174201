/*
 * Binds EquipmentSchedulesDashboard to EquipmentDashboardGroup and its properties type, adding no
 * members.
 */
using ObmeLor.Configuration;
using PrivaTor.WidgetGroups;

namespace PrivaTor.Dashboards;

public class EquipmentSchedulesDashboardElement : DashboardElement<EquipmentSchedulesDashboard, EquipmentDashboardGroup, EquipmentSchedulesDashboardProperties>
{
}
