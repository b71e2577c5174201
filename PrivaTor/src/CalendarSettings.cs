/*
 * Stores a user's calendar view settings, and the constructor supplies defaults so a new instance
 * opens on today's date in day view, showing booked assignments over a roster background, with the
 * settings panel hidden.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Configuration;

namespace PrivaTor
{
    public class CalendarSettings : IUserConfigurationSettings, IDashboardProperties
    {
        public bool AlwaysStartOnToday { get; set; }
        public CalendarViewType CalendarView { get; set; }
        public DateTime Date { get; set; }
        public EmployeeSelectorSettings EmployeeSelector { get; set; }
        public CalendarAssignmentType AssignmentType { get; set; }
        public CalendarBackgroundType BackgroundType { get; set; }
        public int StartHour { get; set; }
        public int EndHour { get; set; }
        public double Zoom { get; set; }
        public CalendarTimeInterval TimeInterval { get; set; }
        public CalendarSettingsVisibility SettingsVisible { get; set; }

        public EmployeeSelectorData EmployeeSelection { get; set; }

        public CalendarSettings()
        {
            // The date is captured when the object is built, so an instance kept alive past
            // midnight still holds the earlier day.
            Date = DateTime.Today;
            CalendarView = CalendarViewType.Day;
            EmployeeSelector = new EmployeeSelectorSettings();
            EmployeeSelection = new EmployeeSelectorData();
            AssignmentType = CalendarAssignmentType.Booked;
            BackgroundType = CalendarBackgroundType.Roster;
            // StartHour and EndHour are plain ints; nothing here checks that StartHour is below
            // EndHour or that either lies within 0 to 23.
            StartHour = 5;
            EndHour = 18;
            Zoom = 100d;
            SettingsVisible = CalendarSettingsVisibility.Hidden;
        }
    }
}
