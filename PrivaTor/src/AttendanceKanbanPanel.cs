/*
 * Per-user attendance panel settings, with the full Kanban as the default view, and a filter
 * button for attendance cards that reads filter definitions from global and user configuration,
 * both keyed "AttendanceKanban".
 */
using ObmeLor.Configuration;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class AttendancePanelSettings : IUserConfigurationSettings
    {
        public string View { get; set; } = "FullAttendanceKanban";
    }


    public class AttendancePanelFilterButton : FilterButton<AttendanceKanban>
    {
        public AttendancePanelFilterButton() : base(new GlobalConfiguration<ObmeLor.Core.CoreFilterDefinitions>("AttendanceKanban"), new UserConfiguration<ObmeLor.Core.CoreFilterDefinitions>("AttendanceKanban"))
        {
        }

    }
}
