/*
 * Carries the data for an event about a calendar block: value, column, date, start and end times
 * and a point, all settable by handlers. The context menu is created lazily on the first read of
 * Menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ObmeLor.Wpf;

public class CalendarBlockEventArgs : System.EventArgs
{
    public CalendarBlockEventArgs(object value, object column, DateTime date, TimeSpan start, TimeSpan end, Point point)
    {
        Value = value;
        Date = date;
        Column = column;
        Start = start;
        End = end;
        Point = point;
    }

    public object Value { get; set; }
    public DateTime Date { get; set; }
    public object Column { get; set; }
    public TimeSpan Start { get; set; }
    public TimeSpan End { get; set; }
    public Point Point { get; set; }

    private ContextMenu? _menu;

    public ContextMenu Menu
    {
        get
        {
            _menu ??= new ContextMenu();
            return _menu;
        }
    }

    /// <summary>
    /// Returns null unless Menu was read at least once, so a caller can check for a menu without
    /// creating one.
    /// </summary>
    public ContextMenu? GetContextMenu()
    {
        return _menu;
    }

}
