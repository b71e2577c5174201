/*
 * Edits a date and time to the minute in a DateTimePicker shown as "dd MMM yyyy HH:mm", with a Now
 * button beside it. It follows the same conventions as the date editor. A year below 100 is moved
 * into the 2000s, DateTime.MinValue means empty, and value changes report through CheckChanged.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;

using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace ObmeLor.DynamicGrid;

public class DateTimeEditorControl : DynamicEditorControl<DateTime, DateTimeEditor>
{
    private Button Button;
    private DateTimePicker Editor;

    static DateTimeEditorControl()
    {
    }

    public override void Configure()
    {
    }

    protected override FrameworkElement CreateEditor()
    {
        var area = new DockPanel
        {
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        Editor = new DateTimePicker
        {
            Format = DateTimeFormat.Custom,
            FormatString = "dd MMM yyyy HH:mm",
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            CalendarDisplayMode = CalendarMode.Month,
            ShowButtonSpinner = false,
            Width = 150
        };

        Editor.GotFocus += (o, e) =>
        {
            // Selecting a DateTimePicker on focus will cause glitches if you click on the calendar, so we have to put in an artificial delay.
            new Timer(s =>
            {
                // A one-shot 100 ms timer runs on a thread-pool thread, and the Dispatcher brings
                // SelectAll back to the UI thread.
                Dispatcher.Invoke(() => Editor.SelectAll());
            }, Editor, 100, -1); 
        };

        Editor.ValueChanged += (o, e) =>
        {
            // There is no OriginalSource filter here, so every ValueChanged reaching the picker is
            // handled. Setting the corrected year raises the event once more, with a year of at
            // least 2000.
            if (Editor.Value.HasValue)
            {
                if (Editor.Value.Value.Year < 100)
                {
                    Editor.Value = Editor.Value.Value.AddYears(2000);
                }
            }

            CheckChanged();
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        Button = new Button
        {
            Content = "Now",
            Width = 45,
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = false
        };

        Button.Click += (o, e) =>
        {
            // Builds the current time to the minute: at 14:37:52 it sets today at 14:37:00,
            // dropping the seconds.
            Editor.Value = DateTime.Today.AddHours(DateTime.Now.TimeOfDay.Hours)
                .AddMinutes(DateTime.Now.TimeOfDay.Minutes);
        };

        Button.SetValue(DockPanel.DockProperty, Dock.Right);

        area.Children.Add(Button);
        area.Children.Add(Editor);

        return area;
    }

    public override int DesiredHeight()
    {
        return 25;
    }

    public override int DesiredWidth()
    {
        // Reads Button.Width, so CreateEditor must have run first; 150 + 45 + 5 gives 200.
        return 150 + (int)Button.Width + 5;
    }

    protected override DateTime RetrieveValue()
    {
        // Keeps the time of day, and an empty picker gives DateTime.MinValue.
        DateTime result = DateTime.MinValue;
        if (Editor.Value.HasValue)
        {
            if (Editor.Value.Value.Year < 100)
            {
                result = Editor.Value.Value.AddYears(2000);
            }
            else
            {
                result = Editor.Value.Value;
            }
        }
        return result;
    }

    protected override void UpdateValue(DateTime value)
    {
        // MinValue clears the picker, matching the result RetrieveValue gives for an empty picker.
        if (value != DateTime.MinValue)
        {
            Editor.Value = value;
        }
        else
        {
            Editor.Value = null;
        }
    }

    public override void SetFocus()
    {
        Editor.Focus();
    }

    public override void SetColor(Color color)
    {
        Editor.Background = new SolidColorBrush(color);
    }
}
