/*
 * Declares the manufacturing status widget's dashboard element, joining it to the Manufacturing
 * group with an empty properties class.
 */
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class ManufacturingStatusDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {
    }
    public class ManufacturingStatusDashboardElement : DashboardElement<ManufacturingStatusWidget,
        PrivaTor.WidgetGroups.Manufacturing, ManufacturingStatusDashboardProperties>
    {
    }
}
