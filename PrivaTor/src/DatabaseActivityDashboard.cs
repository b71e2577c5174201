/*
 * Registers the DatabaseActivityDashboard type as a dashboard under the System widget group, with
 * an empty settings class that only carries the required configuration and dashboard-property
 * interfaces.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using PrivaTor.Configuration;
using PrivaTor.WidgetGroups;
using System.Windows;

namespace PrivaTor
{
    /// <summary>
    /// Has no members, so the dashboard has no per-user settings to save or load.
    /// </summary>
    public class DatabaseActivityDashboardProperties : IUserConfigurationSettings, IDashboardProperties
    {

    }

    public class DatabaseActivityDashboardElement : DashboardElement<
        DatabaseActivityDashboard,
        WidgetGroups.System, DatabaseActivityDashboardProperties>
    {

        public DatabaseActivityDashboardElement()
        {
        }
    }
}
