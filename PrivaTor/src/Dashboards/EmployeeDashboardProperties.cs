/*
 * Holds no settings of its own; it only implements the user-settings and dashboard-properties
 * interfaces.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor.Dashboards;

public class EmployeeDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
}
