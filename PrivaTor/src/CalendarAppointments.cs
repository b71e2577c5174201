/*
 * Typed collection for holding calendar appointments in the scheduler.
 */
using Syncfusion.UI.Xaml.Scheduler;

namespace PrivaTor
{
    public class CalendarAppointments : ScheduleAppointmentCollection
    {
        public CalendarAppointments() : base()
        {
        }
    }
}
