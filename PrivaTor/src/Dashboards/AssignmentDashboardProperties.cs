using ObmeLor.Clients;
using ObmeLor.Configuration;

namespace PrivaTor.Dashboards;

/// <summary>
/// Per-user settings for the assignment widget, saved through the SaveSettings event.
/// </summary>
public class AssignmentDashboardProperties : IUserConfigurationSettings, IDashboardProperties
{
    /// <summary>
    /// Hours after which a non-processed assignment row is coloured red
    /// if Completed is set. Defaults to 24 hours.
    /// </summary>
    public int StaleAfterHours { get; set; } = 24;
}
