/*
 * Carries the details of a calendar block to event handlers: its value, the column object it
 * belongs to, and its start and end as TimeSpan values, all settable after creation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace ObmeLor.Avalonia.Components
{
    public class CalendarBlockEventArgs : EventArgs
    {
        public CalendarBlockEventArgs(object value, object column, TimeSpan start, TimeSpan end)
        {
            Value = value;
            Column = column;
            Start = start;
            End = end;
        }

        public object Value { get; set; }
        public object Column { get; set; }
        public TimeSpan Start { get; set; }
        public TimeSpan End { get; set; }
    }
}
