/*
 * Makes the base Calendar available as a dashboard widget in the HumanResources group, configured
 * by CalendarSettings; its Setup and Refresh overrides only call the base versions.
 */
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class CalendarElement : DashboardElement<CalendarDashboard, WidgetGroups.HumanResources, CalendarSettings>
    {
    }
    
    public class CalendarDashboard : Calendar, IDashboardWidget<WidgetGroups.HumanResources,CalendarSettings>
    {
        public CalendarDashboard()
        {
        }

        public override void Setup()
        {
            base.Setup();
        }

        public override void Refresh()
        {
            base.Refresh();
        }
    }
}
