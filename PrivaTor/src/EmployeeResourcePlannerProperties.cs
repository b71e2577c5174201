/*
 * Holds the employee resource planner's user and dashboard settings. The constructor sets new
 * employee selector settings and data, excludes unapproved leave, and sets an empty Guid activity
 * type, an empty job filter and the Day view.
 */
using System;

using ObmeLor.Configuration;

namespace PrivaTor
{
    public class EmployeeResourcePlannerProperties : IUserConfigurationSettings, IDashboardProperties
    {
        public EmployeeSelectorSettings EmployeeSettings { get; set; }
        public Boolean IncludeUnApprovedLeave { get; set; }
        public EmployeeSelectorData EmployeeSelection { get; set; }
        public Guid ActivityType { get; set; }
        public String JobFilter { get; set; }

        public EmployeeResourcePlannerViewType ViewType { get; set; }
        public EmployeeResourcePlannerProperties()
        {
            EmployeeSettings = new EmployeeSelectorSettings();
            EmployeeSelection = new EmployeeSelectorData();
            IncludeUnApprovedLeave = false;
            ActivityType = Guid.Empty;
            JobFilter = "";
            ViewType = EmployeeResourcePlannerViewType.Day;
        }
    }
}
