/*
 * Edits a time of day as hours and minutes in a Syncfusion DateTimeEdit set to the "HH:mm"
 * pattern. A TimeSpan is stored as an offset from DateTime.MinValue, and reading takes the time of
 * day back with seconds dropped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Syncfusion.Windows.Shared;

namespace ObmeLor.DynamicGrid;

public class TimeSpanValueNode : ValueNode
{
    private DateTimeEdit Editor;
    
    public TimeSpanValueNode()
    {
        Editor = new DateTimeEdit()
        {
            Pattern = DateTimePattern.CustomPattern,
            CustomPattern = "HH:mm",
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            DropDownView = DropDownViews.Time,
            IsButtonPopUpEnabled = false
        };

        Content = Editor;
    }
    
    public override object? Value
    {
        get
        {
            // An empty editor reads as a zero TimeSpan, not null.
            TimeSpan result = new TimeSpan(0);
            if (Editor.DateTime.HasValue)
            {
                result = Editor.DateTime.Value.TimeOfDay;
            }

            // Only hours and minutes are kept. For example, a stored 1.02:30:45 lands on the
            // second day at 02:30:45, so TimeOfDay drops the day, this line drops the seconds, and
            // 02:30:00 is returned.
            result = new TimeSpan(result.Hours, result.Minutes, 0);
            return result;
        }
        set
        {
            if (value is TimeSpan span)
            {
                // Adding the span to DateTime.MinValue stores it as a date-time whose time of day
                // is the span, as long as the span is under one day.
                Editor.DateTime = DateTime.MinValue + span;
            }
            else
            {
                // Non-TimeSpan values, including null, reset the editor to midnight, which reads
                // back as 00:00.
                Editor.DateTime = DateTime.MinValue;
            }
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
}
