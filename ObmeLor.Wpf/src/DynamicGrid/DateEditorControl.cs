/*
 * Edits a date without a time part in a DateTimePicker subclass, shown as "dd MMM yyyy", with an
 * optional Today button. Two-digit years are moved into the 2000s when the value changes, on Enter
 * and in RetrieveValue, so year 24 becomes 2024. DateTime.MinValue stands for an empty picker in
 * both RetrieveValue and UpdateValue. Changes made through the picker, the button, double-click or
 * the calendar commit all reach CheckChanged via ValueChanged.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ObmeLor.Core;

using Xceed.Wpf.Toolkit;
using ObmeLor.WPF;
using Xceed.Wpf.Toolkit.Primitives;

namespace ObmeLor.DynamicGrid;

public class DateEditorControl : DynamicEditorControl<DateTime, DateEditor>
{
    public static readonly DependencyProperty TodayVisibleProperty = DependencyProperty.Register("TodayVisible", typeof(bool), typeof(DateEditorControl));

    /// <summary>
    /// The property has no change callback, so only assignments through this setter update a button
    /// that already exists. CreateEditor reads the value when it builds the button.
    /// </summary>
    public bool TodayVisible
    {
        get => (bool)GetValue(TodayVisibleProperty);
        set
        {
            SetValue(TodayVisibleProperty, value);
            if (Button != null)
            {
                Button.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private Button Button;
    private CommitOnCloseDateTimePicker Editor;

    /// <summary>
    /// Commits the calendar's selected date into Value whenever the drop-down closes.
    /// </summary>
    private class CommitOnCloseDateTimePicker : DateTimePicker
    {
        private Calendar _current;

        protected override void Popup_Opened(object sender, EventArgs e)
        {
            base.Popup_Opened(sender, e);
            // Keeps the first Calendar found inside the popup so the close handler can read its
            // selection. The reference stays held after the popup closes.
            _current = ((System.Windows.Controls.Primitives.Popup)sender).Child.FindVisualChildren<Calendar>(true).FirstOrDefault();
        }

        protected override void OnIsOpenChanged(bool oldValue, bool newValue)
        {
            base.OnIsOpenChanged(oldValue, newValue);
            if (oldValue != newValue)
            {
                // Only an open-to-closed change commits, and a null SelectedDate clears Value.
                if (!newValue && _current != null)
                {
                    Value = _current.SelectedDate;
                }
            }
        }
    }

    static DateEditorControl()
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

        Editor = new CommitOnCloseDateTimePicker
        {
            Format = DateTimeFormat.Custom,
            FormatString = "dd MMM yyyy",
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Width = 150,
            CalendarDisplayMode = CalendarMode.Month,
            TimePickerVisibility = Visibility.Collapsed,
            TimePickerShowButtonSpinner = false,
            ShowButtonSpinner = false,
            AutoCloseCalendar = true,
            TextAlignment = TextAlignment.Right
        };
        Editor.GotFocus += (o, e) =>
        {
            // Selecting a DateTimePicker on focus will cause glitches if you click on the calendar, so we have to put in an artificial delay.
            new Timer(s =>
            {
                // The timer fires once after 100 ms (period -1 means no repeat) on a thread-pool
                // thread, so SelectAll is marshalled back through the Dispatcher.
                Dispatcher.Invoke(() => Editor.SelectAll());
            }, Editor, 100, -1);
        };

        Editor.ValueChanged += (o, e) =>
        {
            // ValueChanged is routed, so events raised by elements inside the picker are ignored
            // and only the picker's own value is handled.
            if (e.OriginalSource != Editor)
            {
                return;
            }
            if (Editor.Value.HasValue)
            {
                // Writing the corrected value raises ValueChanged again, but the year is then at
                // least 2000, so the second pass goes straight to CheckChanged.
                if (Editor.Value.Value.Year < 100)
                {
                    Editor.Value = Editor.Value.Value.AddYears(2000);
                }
            }

            CheckChanged();
        };

        Editor.KeyUp += (o, e) =>
        {
            // Enter repeats the year correction for typed text and reports a change even when the
            // value is the same.
            if (e.Key == Key.Return || e.Key == Key.Enter)
            {
                if (Editor.Value.HasValue)
                {
                    if (Editor.Value.Value.Year < 100)
                    {
                        Editor.Value = Editor.Value.Value.AddYears(2000);
                    }
                }

                CheckChanged();
            }
        };

        Editor.LostFocus += (o, e) =>
        {
        };

        // Double-clicking the picker fills in today's date.
        Editor.MouseDoubleClick += (o, e) =>
        {
            Editor.Value = DateTime.Today;
        };
        Editor.SetValue(DockPanel.DockProperty, Dock.Left);

        // The button shows when either this control's property or the editor definition asks for
        // it.
        bool visible = TodayVisible || (EditorDefinition != null && EditorDefinition.TodayVisible);

        Button = new Button
        {
            Content = "Today",
            Width = 45,
            Margin = new Thickness(5, 0, 0, 0),
            Focusable = false,
            Visibility = visible ? Visibility.Visible : Visibility.Collapsed
        };

        Button.Click += (o, e) =>
        {
            Editor.Value = DateTime.Today;
        };

        // The button is added first and docked right so it stays at the right end of the row.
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
        // 200 equals the 150-wide picker plus the 45-wide button and its margin of 5.
        return 200;
    }

    protected override DateTime RetrieveValue()
    {
        if (Editor.Value.HasValue)
        {
            // Returns only the date part; a year below 100, such as 0024-03-15, comes back as
            // 2024-03-15.
            DateTime result = Editor.Value.Value.Date;
            if (result.Year < 100)
            {
                result = Editor.Value.Value.Date;
                return result.AddYears(2000);
            }
            result = Editor.Value.Value;
            return result.Date;
        }
        // An empty picker yields DateTime.MinValue, which UpdateValue turns back into null.
        return DateTime.MinValue;
    }

    protected override void UpdateValue(DateTime value)
    {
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
