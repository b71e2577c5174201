/*
 * Declares four HumanResourcesLicense descriptors for daily reports, each over TimeSheet and
 * Assignment. Viewing the daily reports screen and bypassing outstanding daily reports derive from
 * EnabledSecurityDescriptor. Requiring activity codes and tracking tasks derive from
 * DisabledSecurityDescriptor. Each class only forwards its parameterless constructor to the base.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Caption("View Daily Reports Screen")]
    public class CanViewDailyReports : EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet, Assignment>
    {
        public CanViewDailyReports()
            : base()
        { 
        }
    }

    [Caption("Use PRS even if outstanding Daily Reports exist")]
    public class BypassOutstandingDailyReports: EnabledSecurityDescriptor<HumanResourcesLicense, TimeSheet, Assignment>
    {
        public BypassOutstandingDailyReports()
            : base()
        {
        }
    }

    [Caption("Require Activity Codes on all Daily Reports")]
    public class RequireActivityCodesOnDailyReports : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet, Assignment>
    {
        public RequireActivityCodesOnDailyReports()
            : base()
        {
        }
    }

    [Caption("Can Track Tasks in Daily Reports")]
    public class CanTrackTasksInDailyReport : DisabledSecurityDescriptor<HumanResourcesLicense, TimeSheet, Assignment>
    {
        public CanTrackTasksInDailyReport()
            : base()
        {
        }
    }
}
