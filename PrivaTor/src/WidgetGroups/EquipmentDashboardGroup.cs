/*
 * Empty dashboard widget group captioned "Equipment"; its behaviour is wholly inherited.
 */
using ObmeLor.Core;

namespace PrivaTor.WidgetGroups
{
    [Caption("Equipment")]
    public class EquipmentDashboardGroup : DashboardWidgetGroup
    {
        public EquipmentDashboardGroup() : base()
        {
        }
    }
}
