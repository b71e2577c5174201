/*
 * Ties the digital forms dashboard to its saved properties type.
 */
using ObmeLor.Core;
using ObmeLor.Wpf;
using PrivaTor.WidgetGroups;

namespace PrivaTor
{


    public class DigitalFormsDashboardElement : DashboardElement<DigitalFormsDashboard, Common, DigitalFormsDashboardProperties>
    {
    }
}
