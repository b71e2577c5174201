/*
 * Holds the data passed around with calendar events: a slot defined by employee, date and
 * start/end times, wrappers that carry the item an event concerns, and a generic wrapper whose
 * Status a handler sets to report the outcome.
 */
using System;
using System.Windows.Controls;
using ObmeLor.Wpf;

namespace PrivaTor
{
    public class CalendarTimeSlot
    {
        public CalendarTimeSlot(Guid employeeid, DateTime date, TimeSpan start, TimeSpan end)
        {
            EmployeeID = employeeid;
            Date = date;
            Start = start;
            End = end;
        }

        public Guid EmployeeID { get; }
        public DateTime Date { get; }
        public TimeSpan Start { get; }
        public TimeSpan End { get; }
    }

    public class CalendarConfigurationArgs : ICalendarConfigurationArgs
    {
    }

    public class CalendarDataEventArgs : EventArgs, ICalendarDataEventArgs
    {
        public CalendarDataEventArgs(object item)
        {
            Item = item;
        }

        public object Item { get; }
    }

    public class CalendarDataMenuEventArgs : EventArgs, ICalendarDataEventArgs
    {
        public CalendarDataMenuEventArgs(object item, CalendarBlockEventArgs args)
        {
            Item = item;
            Args = args;
        }

        public object Item { get; }
        public CalendarBlockEventArgs Args { get; }
    }


    /// <summary>
    /// Implements the generic and non-generic interfaces together, so code that only knows
    /// ICalendarHandledEventArgs still reaches Item, typed as object through the explicit member.
    /// </summary>
    public class CalendarHandledEventArgs<T> : EventArgs, ICalendarHandledEventArgs<T>, ICalendarHandledEventArgs
    {
        public T Item { get; }
        object ICalendarHandledEventArgs.Item => Item;
        public CalendarHandledStatus Status { get; set; }

        public CalendarHandledEventArgs(T item)
        {
            Item = item;
            // A handler has to change Status for callers to see anything other than Unhandled.
            Status = CalendarHandledStatus.Unhandled;
        }
    }
}
