/*
 * Provides an inline editor for a TimeBlock, laid out as three labelled groups for start time,
 * duration and finish time in one horizontal DockPanel. Each group pairs a Syncfusion editor with
 * a read-only caption box and two 15-minute step buttons, and reports edits as a TimeSpan through
 * a per-field callback. Each callback writes its value into the shared Time field, and
 * UpdateEditors then reads all three properties back into the editors, so the editors show
 * whatever Time holds after the assignment. The child-value overrides read and write the same
 * three properties by the names Start, Duration and Finish.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.DynamicGrid;
using Syncfusion.Windows.Shared;

namespace PRS.Shared
{
    public class CoreTimeEditorControl : DynamicEnclosedEditorControl<TimeBlock, CoreTimeEditor>
    {
        /// <summary>
        /// Shared state for the whole control: every change handler and SetChildValue writes here
        /// first, and the editors are refreshed from it afterwards.
        /// </summary>
        private TimeBlock Time = new TimeBlock();
        /// <summary>
        /// Docker and the six controls below are assigned only in CreateEditor; UpdateEditors,
        /// SetEnabled, SetColor and SetFocus dereference them, so those must not run before the
        /// editor is created.
        /// </summary>
        private DockPanel Docker;
        private TextBox StartLabel;
        private DateTimeEdit Start;
        private TextBox DurationLabel;
        private TimeSpanEdit Duration;
        private TextBox FinishLabel;
        private DateTimeEdit Finish;
        
        public override void Configure()
        { }

        protected override FrameworkElement CreateEditor()
        {
            // LastChildFill is off so the Finish group keeps its 150 width instead of stretching
            // over the remaining space.
            Docker = new DockPanel() { LastChildFill = false };
            // Groups dock left in call order, giving From, Dur, To from left to right; only the
            // first has no 5-unit left gap.
            CreateTimeEdit("From:", 0, StartChanged, false, out StartLabel, out Start);
            CreateTimeSpanEdit("Dur:", 4, DurationChanged, true, out DurationLabel, out Duration);
            CreateTimeEdit("To:", 8, FinishChanged, true, out FinishLabel, out Finish);

            return Docker;
        }

        void StartChanged(TimeSpan start)
        {
            Time.Start = start;
            UpdateEditors();
        }

        void DurationChanged(TimeSpan duration)
        {
            Time.Duration = duration;
            UpdateEditors();
        }

        void FinishChanged(TimeSpan finish)
        {
            Time.Finish = finish;
            UpdateEditors();
        }

        /// <summary>
        /// Refreshes all three editors, not only the one edited, so the other two pick up whatever
        /// Time reports after the assignment.
        /// </summary>
        void UpdateEditors()
        {
            // Each SetValue overload converts the TimeSpan for its control type; the DateTimeEdit
            // overload decides how zero and values of a day or more are shown.
            SetValue(Start, Time.Start);
            SetValue(Duration, Time.Duration);
            SetValue(Finish, Time.Finish);
            CheckChanged();
        }

        public override void SetEnabled(bool enabled)
        {
            base.SetEnabled(enabled);
            Start.IsEnabled = enabled;
            Duration.IsEnabled = enabled;
            Finish.IsEnabled = enabled;
            // Disabled controls get a WhiteSmoke background; enabling applies the base class
            // Color.
            SetColor(enabled ? Color : System.Windows.Media.Colors.WhiteSmoke);
        }

        /// <summary>
        /// Creates a <see cref="TimeSpanEdit"/> with a label.
        /// </summary>
        /// <param name="header">Text to place in the label</param>
        /// <param name="column">The column to place the result in</param>
        /// <param name="onChanged">Action to call if the TimeSpanEdit changes</param>
        /// <param name="leftMargin">True to add a margin</param>
        /// <param name="label">The label</param>
        /// <param name="editor">The TimeSpanEdit</param>
        void CreateTimeSpanEdit(string header, int column, Action<TimeSpan> onChanged, bool leftMargin, out TextBox label, out TimeSpanEdit editor)
        {
            // Nested DockPanel of fixed width 150 holding the caption, the editor and the two step
            // buttons.
            DockPanel group = new DockPanel();
            group.SetValue(DockPanel.DockProperty, Dock.Left);
            group.Margin = new Thickness(leftMargin ? 5 : 0, 0, 0, 0);
            group.Width = 150;

            // MinValue of zero keeps the duration from going below 0:00 in the editor, and Format
            // h:mm shows only hours and minutes.
            TimeSpanEdit edit = 
                new TimeSpanEdit()
                {
                    Format = "h:mm",
                    MinValue = TimeSpan.Zero,
                    MaxValue = TimeSpan.MaxValue,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    ShowArrowButtons = false
                };

            edit.SetValue(DockPanel.DockProperty, Dock.Left);

            // Caption takes the editor's own border brush and width, with the editor dropping its
            // left edge and the caption its right edge, so the pair reads as one framed box.
            Brush border = edit.BorderBrush;
            Double borderThickness = edit.BorderThickness.Left;
            edit.BorderThickness = new Thickness(0,borderThickness,borderThickness,borderThickness);

            TextBox text = new TextBox()
            {
                Text = header,
                Margin = new Thickness(0),
                BorderBrush = border,
                BorderThickness = new Thickness(borderThickness, borderThickness, 0, borderThickness),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                IsReadOnly = true,
                Padding = new Thickness(2, 0, 0, 0),
                Width = 40,
            };
            label = text;
            label.SetValue(DockPanel.DockProperty, Dock.Left);

            // Key handling treats the text as hours, a colon, then two minute digits, and uses the
            // colon position to move the selection between the two parts.
            edit.PreviewKeyDown += (o, e) =>
            {
                int index = edit.Text.IndexOf(":");
                // Period jumps to the minutes: with text 1:30 the colon is at index 1, so
                // characters 2 and 3 are selected.
                if (e.Key == Key.OemPeriod)
                {
                    edit.Select(index + 1, 2);
                    e.Handled = true;
                }
                else if (e.Key == Key.Back)
                {
                    // First Backspace replaces the selection with 00; a second press, with 00
                    // still selected, moves the selection to the hours before the colon.
                    if (String.Equals(edit.SelectedText, "00"))
                        edit.Select(0, index);
                    else
                        edit.SelectedText = "00";

                    e.Handled = true;
                }
                else if (e.Key == Key.Tab)
                {
                    // Shift+Tab from the minutes selects the hours and stays in the control; from
                    // the hours it is left unhandled so focus moves on normally.
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (edit.SelectionStart > index)
                        {
                            edit.Select(0, index);
                            e.Handled = true;
                        }
                    }
                    else if (edit.SelectionLength != edit.Text.Length && edit.SelectionStart < index)
                    {
                        // Plain Tab from the hours selects the minutes; when the whole text is
                        // selected or the caret is past the colon, Tab is left to move focus.
                        edit.Select(index + 1, 2);
                        e.Handled = true;
                    }
                }
            };

            // ValueChanged only sets a flag; the callback waits for LostFocus so a value being
            // typed is not pushed into Time on every keystroke.
            Boolean changed = false;
            edit.ValueChanged += (o, e) => { changed = true; };
            edit.LostFocus += (o, e) => {if(changed) onChanged(GetValue(edit)); };

            // Step buttons are not focusable, so clicking them leaves focus in the editor and
            // raises no LostFocus; each click calls onChanged itself.
            Button down = new Button()
			{
				Content = "<", Width = 23, Margin = new Thickness(2,0,0,0), Focusable = false
			};
            down.SetValue(DockPanel.DockProperty, Dock.Right);
            down.Click += (o, e) =>
            {
                // Steps down 15 minutes but clamps at zero: 1:30 becomes 1:15, 0:10 becomes 0:00,
                // and an empty value also becomes 0:00 because the comparison with null is false.
                edit.Value = edit.Value >= new TimeSpan(0, 15, 0) ? edit.Value.Value.Subtract(new TimeSpan(0, 15, 0)) : new TimeSpan(0, 0, 0);
                onChanged(GetValue(edit));
            };

            Button up = new Button()
            {
                Content = ">", Width = 23, Margin = new Thickness(2, 0, 0, 0), Focusable = false
            };
            up.SetValue(DockPanel.DockProperty, Dock.Right);
            up.Click += (o, e) =>
            {
                // An empty value steps up to 0:15; otherwise 15 minutes are added with no upper
                // limit here.
                edit.Value = ((edit.Value.HasValue ? edit.Value.Value.Add(new TimeSpan(0, 15, 0)) : new TimeSpan(0, 15, 0)));
                onChanged(GetValue(edit));
            };
            
            // Add order matters for DockPanel: the caption docks left, > docks rightmost with <
            // beside it, and the editor, added last, fills the space between them.
            group.Children.Add(label);
            group.Children.Add(up);
            group.Children.Add(down);
            group.Children.Add(edit);
            Docker.Children.Add(group);

            editor = edit;
        }

        /// <summary>
        /// Creates a <see cref="DateTimeEdit"/> with a label.
        /// </summary>
        /// <param name="header">Text to place in the label</param>
        /// <param name="column">The column to place the result in</param>
        /// <param name="onChanged">Action to call if the DateTimeEdit changes</param>
        /// <param name="leftMargin">True to add a margin</param>
        /// <param name="label">The label</param>
        /// <param name="editor">The DateTimeEdit</param>
        void CreateTimeEdit(string header, int column, Action<TimeSpan> onChanged, bool leftMargin, out TextBox label, out DateTimeEdit editor)
        {
            DockPanel group = new DockPanel();
            group.SetValue(DockPanel.DockProperty, Dock.Left);
            group.Margin = new Thickness(leftMargin ? 5 : 0, 0, 0, 0);
            group.Width = 150;

            // HH:mm shows a 24-hour time of day; the date part of the DateTime is carried along
            // but not displayed.
            DateTimeEdit edit = new DateTimeEdit()
            {
                Pattern = Syncfusion.Windows.Shared.DateTimePattern.CustomPattern,
                CustomPattern = "HH:mm",
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                DropDownView = Syncfusion.Windows.Shared.DropDownViews.Calendar,
                BorderThickness = new Thickness(0, 0.75, 0.75, 0.75),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                IsButtonPopUpEnabled = false
            };

            edit.SetValue(DockPanel.DockProperty, Dock.Left);

            // Caption uses the same gray 0.75 border as the editor minus its right edge, so the
            // two join into one frame.
            TextBox text = new TextBox()
            {
                Text = header,
                Margin = new Thickness(0),
                BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                BorderThickness = new Thickness(0.75,0.75,0,0.75),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                Padding = new Thickness(2,0,0,0),
                IsReadOnly = true,
                Width = 40,
            };
            label = text;
            label.SetValue(DockPanel.DockProperty, Dock.Left);

            // Same hours, colon, minutes selection handling as the duration editor.
            edit.PreviewKeyDown += (o, e) =>
            {
                int index = edit.Text.IndexOf(":");
                if(e.Key == Key.OemPeriod)
                {
                    edit.Select(index + 1, 2);
                    e.Handled = true;
                }
                else if(e.Key == Key.Back)
                {
                    if (string.Equals(edit.SelectedText, "00"))
                        edit.Select(0, index);
                    else
                        edit.SelectedText = "00";

                    e.Handled = true;
                }
                else if(e.Key == Key.Tab)
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        if (edit.SelectionStart > index)
                        {
                            edit.Select(0, index);
                            e.Handled = true;
                        }
                    }
                    else if(edit.SelectionLength != edit.Text.Length && edit.SelectionStart < index)
                    {
                        edit.Select(index + 1, 2);
                        e.Handled = true;                        
                    }
                }
            };

            // As with the duration editor, DateTimeChanged only marks the value as changed and
            // LostFocus reports it.
            Boolean changed = false;
            edit.DateTimeChanged += (o, e) => { changed = true; };            
            edit.LostFocus += (o, e) => { if(changed) onChanged(GetValue(edit)); };

            Button down = new Button()
            {
                Content = "<", Width = 23, Margin = new Thickness(2, 0, 0, 0), Focusable = false
            };
            down.SetValue(DockPanel.DockProperty, Dock.Right);
            down.Click += (o, e) =>
            {
                // Steps back 15 minutes only when the time is at least 00:15, so it never wraps
                // into the previous day; below that or when empty the value stays as it is, yet
                // onChanged is still called.
                edit.DateTime = ((edit.DateTime.HasValue && edit.DateTime.Value.TimeOfDay >= new TimeSpan(0, 15, 0)) ? edit.DateTime.Value.Subtract(new TimeSpan(0, 15, 0)) : edit.DateTime);
                onChanged(GetValue(edit));
            };

            Button up = new Button()
            {
                Content = ">",
                Width = 23,
                Margin = new Thickness(2, 0, 0, 0),
                Focusable = false
            };
            up.SetValue(DockPanel.DockProperty, Dock.Right);
            up.Click += (o, e) =>
            {
                // Steps forward only while the time is before 23:45, so 23:30 becomes 23:45 and
                // 23:45 stays put, keeping the result on the same day.
                edit.DateTime = ((edit.DateTime.HasValue && edit.DateTime.Value.TimeOfDay < new TimeSpan(23,45,0)) ? edit.DateTime.Value.Add(new TimeSpan(0, 15, 0)) : edit.DateTime);
                onChanged(GetValue(edit));
            };

            group.Children.Add(label);
            group.Children.Add(up);
            group.Children.Add(down);
            group.Children.Add(edit);
            Docker.Children.Add(group);

            editor = edit;
        }
        
        /// <summary>
        /// Returns the time of day cut to whole minutes, or zero when the editor is empty: 09:30:45
        /// gives 9:30.
        /// </summary>
        static TimeSpan GetValue(DateTimeEdit edit)
        {
            TimeSpan time = new TimeSpan();
            if (edit.DateTime.HasValue)
                time = edit.DateTime.Value.TimeOfDay;
            time = new TimeSpan(time.Hours, time.Minutes, 0);
            return time;
        }

        static void SetValue(DateTimeEdit edit, TimeSpan value)
        {
            // Zero or negative values clear the editor so it shows blank rather than 00:00.
            // Positive values are added to DateTime.MinValue, and since GetValue reads only
            // TimeOfDay, 25 hours displays and reads back as 01:00.
            if (value.Ticks > 0)
                edit.DateTime = DateTime.MinValue.Add(value);
            else
                edit.DateTime = null;
        }

        /// <summary>
        /// An empty editor reads as zero; unlike the DateTimeEdit overload, seconds are kept.
        /// </summary>
        static TimeSpan GetValue(TimeSpanEdit edit)
        {
            TimeSpan time = new TimeSpan();
            if (edit.Value.HasValue)
                time = edit.Value.Value;
            return time;
        }

        static void SetValue(TimeSpanEdit edit, TimeSpan value)
        {
            edit.Value = value;
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        protected override IEnumerable<KeyValuePair<string, object>> GetChildValues()
        {
            // Names yielded here match the cases handled by GetChildValue and SetChildValue.
            yield return new KeyValuePair<string, object>("Start", Time.Start);
            yield return new KeyValuePair<string, object>("Duration", Time.Duration);
            yield return new KeyValuePair<string, object>("Finish", Time.Finish);
        }

        protected override object GetChildValue(string property)
        {
            switch (property)
            {
                case "Start":
                    return Time.Start;
                case "Duration":
                    return Time.Duration;
                case "Finish":
                    return Time.Finish;
                default:
                    // Unknown property names return null instead of throwing.
                    return null;
            }
        }

        protected override void SetChildValue(string property, object value)
        {
            // Values that are not a TimeSpan, null included, are ignored and the editors are not
            // refreshed.
            if (value is not TimeSpan time)
                return;

            switch (property)
            {
                case "Start":
                    Time.Start = time;
                    break;
                case "Duration":
                    Time.Duration = time;
                    break;
                case "Finish":
                    Time.Finish = time;
                    break;
            }
            // Runs after the switch, so the editors are refreshed even when the property name
            // matched no case.
            UpdateEditors();
        }

        public override void SetColor(System.Windows.Media.Color color)
        {
            // Each label and editor gets its own new SolidColorBrush of the given colour; the step
            // buttons keep their own background.
            StartLabel.Background = new System.Windows.Media.SolidColorBrush(color);
            Start.Background = new System.Windows.Media.SolidColorBrush(color);
            DurationLabel.Background = new System.Windows.Media.SolidColorBrush(color);
            Duration.Background = new System.Windows.Media.SolidColorBrush(color);
            FinishLabel.Background = new System.Windows.Media.SolidColorBrush(color);
            Finish.Background = new System.Windows.Media.SolidColorBrush(color);
        }

        public override void SetFocus()
        {
            // Focus goes to the start-time editor, the leftmost field.
            Start.Focus();
        }
    }    
}
