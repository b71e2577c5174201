/*
 * Declares an empty settings type and a dashboard element pairing UserActivity with it.
 */
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace PrivaTor
{
  public class UserActivityDashboardProperties : IUserConfigurationSettings, IDashboardProperties
  {
  }

  public class UserActivityDashboardElement : DashboardElement<UserActivity, WidgetGroups.System, UserActivityDashboardProperties>
  {
  }
}
