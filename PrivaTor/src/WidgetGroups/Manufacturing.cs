/*
 * Empty dashboard widget group named Manufacturing; everything comes from DashboardWidgetGroup.
 */
using ObmeLor.Core;

namespace PrivaTor.WidgetGroups
{
    public class Manufacturing : DashboardWidgetGroup
    {
        public Manufacturing() : base()
        {
        }
    }
}
