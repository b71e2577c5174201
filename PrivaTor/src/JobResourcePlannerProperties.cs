/*
 * Carries the job resource planner's saved settings, usable both as user configuration and as
 * dashboard properties. The constructor gives each property a starting value so a new instance is
 * usable without further setup.
 */
using System;

using ObmeLor.Configuration;

namespace PrivaTor;

public class JobResourcePlannerProperties : IUserConfigurationSettings, IDashboardProperties
{
    public JobSelectorSettings JobSettings { get; set; }

    public JobSelectorData JobSelection { get; set; }

    public Guid ActivityType { get; set; }

    public int MonthsToView { get; set; }

    public TeamSelectorSettings TeamSettings { get; set; }

    public TeamSelectorData TeamSelection { get; set; }

    public double SplitterPosition { get; set; }

    public double HoursPerDay { get; set; }

    public double EmployeeSplitterPosition { get; set; }

    public bool IncludeUnApprovedLeave { get; set; }

    public JobPlannerDisplayMode DisplayMode { get; set; }

    /// <summary>
    /// Defaults show one month in date columns at 8.5 hours per day, with splitters at zero, no
    /// activity type and unapproved leave left out.
    /// </summary>
    public JobResourcePlannerProperties()
    {
        JobSettings = new JobSelectorSettings();
        JobSelection = new JobSelectorData();
        TeamSettings = new TeamSelectorSettings();
        TeamSelection = new TeamSelectorData();
        MonthsToView = 1;
        SplitterPosition = 0d;
        EmployeeSplitterPosition = 0d;
        HoursPerDay = 8.5;
        ActivityType = Guid.Empty;
        IncludeUnApprovedLeave = false;
        DisplayMode = JobPlannerDisplayMode.DateColumns;
    }
}
