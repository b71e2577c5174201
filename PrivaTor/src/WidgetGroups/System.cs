/*
 * Empty dashboard widget group named System; everything comes from DashboardWidgetGroup.
 */
using ObmeLor.Core;

namespace PrivaTor.WidgetGroups
{
    public class System : DashboardWidgetGroup
    {
        public System() : base()
        {
        }
    }
}
