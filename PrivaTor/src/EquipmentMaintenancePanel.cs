/*
 * Hosts the equipment schedules dashboard and its widget group in a dashboard container, exposed
 * as a panel for Equipment, with every behavior coming from the generic base.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using Selnoto.Classes;
using PrivaTor.Dashboards;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{
    public class EquipmentMaintenancePanel : DashboardContainerPanel<EquipmentSchedulesDashboard, EquipmentDashboardGroup, EquipmentSchedulesDashboardProperties>, IPanel<Equipment>
    {
    }
}
