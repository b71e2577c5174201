/*
 * Edits a date and time with an Xceed DateTimePicker shown as day, short month name, year and
 * 24-hour time.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Xceed.Wpf.Toolkit;

namespace ObmeLor.DynamicGrid;

public class DateTimeValueNode : ValueNode
{
    DateTimePicker Editor;

    public override object? Value
    {
        get => Editor.Value;
        set
        {
            // Accepts a DateTime, or a string that DateTime.TryParse reads with the current
            // culture; anything else, null included, becomes today's date at midnight.
            if (value is DateTime dtVal)
                Editor.Value = dtVal;
            else if (value is string strVal && DateTime.TryParse(strVal, out var dateVal))
                Editor.Value = dateVal;
            else
                Editor.Value = DateTime.Today;
        }
    }
    
    public override bool IsEnabled
    {
        get => Editor.IsEnabled;
        set
        {
            Editor.IsEnabled = value;
            Editor.IsReadOnly = !value;
        }
    }
    
    public DateTimeValueNode()
    {
        // The spinner is hidden and the calendar drop-down opens on the month view.
        Editor = new DateTimePicker()
        {
            Format = DateTimeFormat.Custom,
            FormatString = "dd MMM yyyy HH:mm",
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            CalendarDisplayMode = CalendarMode.Month,
            ShowButtonSpinner = false
        };
            
        Content = Editor;
    }
}
