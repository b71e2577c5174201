/*
 * A dock panel holding one "HH:mm" date-time box that edits a time of day as a TimeSpan, with the
 * same keyboard handling as TimeOfDayEditorControl. It reports edits through OnChanged only when
 * the box loses focus after at least one value change, passing the current value. SetValue and
 * GetValue convert between a TimeSpan and the box's DateTime, which is kept as an offset from
 * DateTime.MinValue. A value of zero shows as an empty box, and seconds are dropped when the value
 * is read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.Windows.Shared;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using DockPanel = System.Windows.Controls.DockPanel;

namespace ObmeLor.DynamicGrid
{
    class WorkingDayTimeEditor: DockPanel
    {
        private DateTimeEdit edit;
        public event Action<TimeSpan> OnChanged;
        
        public WorkingDayTimeEditor()
        {
            edit = new DateTimeEdit()
            {
                Pattern = DateTimePattern.CustomPattern,
                CustomPattern = "HH:mm",
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                DropDownView = DropDownViews.TimePage,
                BorderThickness = new Thickness(0,0.75,0.75,0.75),
                BorderBrush = new SolidColorBrush(Colors.Gray),
                IsButtonPopUpEnabled = false
            };
            edit.SetValue(DockPanel.DockProperty, Dock.Left);
            
            // Splits the text at the colon. Period jumps to the minutes. Backspace zeroes the
            // selection, and a second Backspace selects the hours. Tab and Shift+Tab step between
            // the parts. E.g. with "17:05" and the caret in the hours, Tab selects "05", and a
            // second Tab is not handled, so focus leaves.
            edit.PreviewKeyDown += (o, e) =>
            {
                int colon = edit.Text.IndexOf(":");
                if (e.Key == Key.OemPeriod)
                {
                    edit.Select(colon+1, 2);
                    e.Handled = true;
                }
                else if (e.Key == Key.Back)
                {
                    if (string.Equals(edit.SelectedText, "00"))
                    {
                        edit.Select(0, colon);
                    }
                    else
                    {
                        edit.SelectedText = "00";
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Tab)
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (edit.SelectionStart > colon)
                        {
                            edit.Select(0, colon);
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        if (edit.SelectionLength != edit.Text.Length) // don't select if the user has it all
                        {
                            if (edit.SelectionStart < colon)
                            {
                                edit.Select (colon+1, 2);
                                e.Handled = true;
                            }
                        }
                    }
                }
            };
            
            // A captured local set by every DateTimeChanged, including those caused by SetValue,
            // and never cleared, so after the first change every focus loss raises OnChanged.
            bool changed = false;
            edit.DateTimeChanged += (o, e) => { changed = true; };
            edit.LostFocus += (o, e) =>
            {
                if (changed)
                    DoChanged(GetValue());
            };
            
            Children.Add(edit);
        }

        private void DoChanged(TimeSpan timeSpan)
        {
            OnChanged?.Invoke(timeSpan);
        }

        public void SetColor(Color color)
        {
            edit.Background = color.ToBrush(1);
        }

        public void SetValue(TimeSpan value)
        {
            // Zero or negative clears the box, and GetValue reads an empty box back as zero, so
            // the two agree.
            if (value.Ticks > 0)
            {
                edit.DateTime = DateTime.MinValue.Add(value);
            }
            else
            {
                edit.DateTime = null;
            }
        }

        public TimeSpan GetValue()
        {
            // Seconds and smaller ticks are dropped, e.g. 07:45:30 gives 07:45:00; an empty box
            // gives zero.
            TimeSpan value = new TimeSpan(0);
            if (edit.DateTime.HasValue)
            {
                value = edit.DateTime.Value.TimeOfDay;
            }
            value = new TimeSpan(value.Hours, value.Minutes, 0);
            return value;
        }
        
    }
}
