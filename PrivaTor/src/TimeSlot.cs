/*
 * Holds a time range from one TimeSpan to another.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.DynamicGrid;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using Syncfusion.UI.Xaml.Grid;

namespace PrivaTor;

public class TimeSlot
{
    public TimeSpan From { get; set; }
    public TimeSpan To { get; set; }

    public TimeSlot(TimeSpan from, TimeSpan to)
    {
        From = from;
        To = to;
    }

    public override string ToString()
    {
        // Only the start is shown. For example, 9 hours 5 minutes gives "09:05", and To is
        // ignored.
        return $"{From:hh\\:mm}";
    }
}
