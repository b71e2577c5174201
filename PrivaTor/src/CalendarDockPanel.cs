/*
 * Declares the shared vocabulary for a calendar panel. It holds handler signatures, the argument
 * contracts they pass and the appointment shape the calendar reads. It also holds enums for slot
 * size, view span, context menu entries and settings visibility. Arguments travel only as
 * interfaces, so any class that implements them can be passed. A handled-event argument has a
 * settable Status that a handler can write.
 */
using DocumentFormat.OpenXml;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.Windows.Tools.Controls;

namespace PrivaTor
{
    public delegate void CalendarConfigurationEvent(object sender, CalendarConfigurationArgs args);
    public delegate void CalendarHandledEvent(object sender, ICalendarHandledEventArgs args);
    public delegate void CalendarDataMenuEvent(object sender, CalendarDataMenuEventArgs args);
    public delegate void CalendarDataEvent(object sender, ICalendarDataEventArgs args);

    public interface ICalendarConfigurationArgs
    {
    }

    public interface ICalendarDataEventArgs
    {
        object Item { get; }
    }

    public interface ICalendarHandledEventArgs
    {
        object Item { get; }
        /// <summary>
        /// Handled is value 0 and so the default: an implementer that never assigns Status reads as
        /// Handled.
        /// </summary>
        CalendarHandledStatus Status { get; set; }
    }

    public enum CalendarHandledStatus
    {
        Handled,
        Unhandled,
        Cancel
    }

    public interface ICalendarHandledEventArgs<T>: ICalendarHandledEventArgs
    {
        /// <summary>
        /// Hides the base object Item with a typed one. Implementers must still provide the base
        /// member, and callers holding the non-generic interface see only object.
        /// </summary>
        new T Item { get; }
    }

    public interface ICalendarAppointment
    {
        Brush Background { get; }
        Brush BorderBrush { get; }
        Brush Foreground { get; }
        string Subject { get; }
        string Notes { get; }
        ImageSource Image { get; }
        object Model { get; }
        Selnoto.Classes.Employee Employee { get; }
        TimeSpan StartTime { get; }
        TimeSpan EndTime { get; }
        DateTime Date { get; }
        bool CanAdjust { get; }
    }

    public enum CalendarTimeInterval
    {
        FiveMinutes,
        SixMinutes,
        TenMinutes,
        FifteenMinutes,
        TwentyMinutes,
        ThirtyMinutes,
        SixtyMinutes,
    }

    public enum CalendarViewType
    {
        Day,
        WorkWeek,
        Week
    }

    public enum CalendarMenuName
    {
        Create,
        CreateNew,
        Paste,
        Copy,
        Edit,
        Fill,
        Delete,
        ZoomIn,
        ZoomOut,
        ResetZoom,
    }

    public enum CalendarSettingsVisibility
    {
        Visible,
        Hidden,
        Disabled
    }
}
