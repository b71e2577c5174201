/*
 * Edits a time of day as a TimeSpan through an "HH:mm" date-time box, docked beside either a "Now"
 * button or a pair of "<" and ">" buttons that step the time by fifteen minutes. CreateEditor
 * builds the panel and keeps the box and buttons in fields that the other members then use.
 * RetrieveValue, UpdateValue, SetFocus and SetColor use the box without a null check, so they rely
 * on CreateEditor having run first. Key handling treats the text as separate hour and minute parts
 * around the colon. Value changes, button clicks and focus loss call CheckChanged so the base
 * class can pick up the new value, and seconds are dropped whenever the value is read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Syncfusion.Windows.Shared;
using DockPanel = System.Windows.Controls.DockPanel;

namespace ObmeLor.DynamicGrid
{
    public class TimeOfDayEditorControl : DynamicEditorControl<TimeSpan, TimeOfDayEditor>
    {
        public static readonly DependencyProperty NowButtonVisibleProperty;

        static TimeOfDayEditorControl()
        {
            NowButtonVisibleProperty = DependencyProperty.Register("NowButtonVisible", typeof(bool), typeof(DynamicSplitPanel), new UIPropertyMetadata(false));
        }
        
        /// <summary>
        /// Backing state for NowButtonVisible, starting true; Configure sets it to false, and
        /// CreateEditor reads it to choose which buttons start visible.
        /// </summary>
        private bool _nowbuttonvisible = true;

        private DateTimeEdit Editor;
        /// <summary>
        /// Set by every DateTimeChanged and never reset in this class, so after the first change
        /// every later focus loss calls CheckChanged again.
        /// </summary>
        private bool IsChanged = false;

        private Button LessButton, MoreButton;
        private Button NowButton;

        public TimeOfDayEditorControl()
        {
            MaxWidth = 260;
            HorizontalAlignment = HorizontalAlignment.Left;
        }

        /// <summary>
        /// Makes the step buttons the default; if this runs before CreateEditor, only the field
        /// changes and CreateEditor applies it when it builds the buttons.
        /// </summary>
        public override void Configure()
        {
            NowButtonVisible = false;
        }

        public bool NowButtonVisible
        {
            get
            {
                return _nowbuttonvisible;
            }
            // Shows exactly one button set: Now when true, "<" and ">" when false. Before
            // CreateEditor the buttons are null, so only the field is stored.
            set
            {
                _nowbuttonvisible = value;
                if (NowButton != null)
                    NowButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                if (LessButton != null)
                    LessButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                if (MoreButton != null)
                    MoreButton.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        
        
        protected override FrameworkElement CreateEditor()
        {
        
            var result = new DockPanel()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            Editor = new DateTimeEdit()
            {
                Pattern = DateTimePattern.CustomPattern,
                CustomPattern = "HH:mm",
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                DropDownView = DropDownViews.TimePage,
                IsButtonPopUpEnabled = false
                
            };
            // Docked left but added last to a DockPanel, whose LastChildFill defaults to true, so
            // the box fills whatever the right-docked buttons leave.
            Editor.SetValue(DockPanel.DockProperty, Dock.Left);
            
            // Period jumps to the minutes. Backspace zeroes the selected part, and a second
            // Backspace, when the selection is already "00", selects the hours. Tab and Shift+Tab
            // move between the parts before leaving the control. E.g. with "09:30", colon is 2, so
            // the minutes are Select(3, 2) giving "30" and the hours are Select(0, 2) giving "09".
            Editor.PreviewKeyDown += (o, e) =>
            {
                int colon = Editor.Text.IndexOf(":");
                if (e.Key == Key.OemPeriod)
                {
                    Editor.Select(colon+1, 2);
                    e.Handled = true;
                }
                else if (e.Key == Key.Back)
                {
                    if (string.Equals(Editor.SelectedText, "00"))
                    {
                        Editor.Select(0, colon);
                    }
                    else
                    {
                        Editor.SelectedText = "00";
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Tab)
                {
                    if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
                    {
                        // Shift+Tab is only taken while the selection starts in the minutes; from
                        // the hours it passes through and focus moves back out of the control.
                        if (Editor.SelectionStart > colon)
                        {
                            Editor.Select(0, colon);
                            e.Handled = true;
                        }
                    }
                    else
                    {
                        if (Editor.SelectionLength != Editor.Text.Length) // don't select if the user has it all
                        {
                            // Tab is only taken while the selection starts in the hours; from the
                            // minutes it is left unhandled, so focus moves on.
                            if (Editor.SelectionStart < colon)
                            {
                                Editor.Select (colon+1, 2);
                                e.Handled = true;
                            }
                        }
                    }
                }
            };
            // Every value change is reported at once, as well as flagging IsChanged for the
            // focus-loss check below.
            Editor.DateTimeChanged += (o, e) => { IsChanged = true; CheckChanged(); };
            Editor.LostFocus += (o, e) =>
            {
                if (IsChanged)
                    CheckChanged();
            };

            NowButton = new Button()
            {
                Content = "Now",
                Width = 45,
                Margin = new Thickness(5, 0, 0, 0),
                Focusable = false,
                Visibility = _nowbuttonvisible ? Visibility.Visible : Visibility.Collapsed
            };
            NowButton.SetValue(DockPanel.DockProperty, Dock.Right);
            NowButton.Click += (o, e) =>
            {
                // Keeps only the current hour and minute, stored as an offset from
                // DateTime.MinValue, the same form UpdateValue uses; e.g. 14:37:52 becomes 14:37.
                Editor.DateTime = DateTime.MinValue.Add(new TimeSpan(System.DateTime.Now.TimeOfDay.Hours, System.DateTime.Now.TimeOfDay.Minutes, 0));
                CheckChanged();
            };
            
            LessButton = new Button()
            {
                Content = "<",
                Width = 23,
                Margin = new Thickness(2, 0, 0, 0),
                Focusable = false,
                Visibility = _nowbuttonvisible ? Visibility.Collapsed : Visibility.Visible
            };
            LessButton.SetValue(DockPanel.DockProperty, Dock.Right);
            LessButton.Click += (o, e) =>
            {
                // Steps back only when the time is at least 00:15, so it never goes before
                // midnight: 09:30 becomes 09:15, 00:10 stays 00:10, and an empty box stays empty.
                Editor.DateTime = (Editor.DateTime.HasValue && Editor.DateTime.Value.TimeOfDay >= new TimeSpan(0, 15, 0)) ? Editor.DateTime.Value.Subtract(new TimeSpan(0,15,0)) : Editor.DateTime;
                CheckChanged();
            };
            
            MoreButton = new Button()
            {
                Content = ">",
                Width = 23,
                Margin = new Thickness(2, 0, 0, 0),
                Focusable = false,
                Visibility = _nowbuttonvisible ? Visibility.Collapsed : Visibility.Visible
            };
            MoreButton.SetValue(DockPanel.DockProperty, Dock.Right);
            MoreButton.Click += (o, e) =>
            {
                // Steps forward only below 23:45, so the result is at most 23:59: 23:40 becomes
                // 23:55, while 23:45 stays 23:45.
                Editor.DateTime = (Editor.DateTime.HasValue && Editor.DateTime.Value.TimeOfDay < new TimeSpan(23, 45, 0)) ? Editor.DateTime.Value.Add(new TimeSpan(0, 15, 0)) : Editor.DateTime;
                CheckChanged();
            };
            
            // Right-docked children stack inward from the right edge in the order they are added,
            // so the row reads box, Now, "<", ">" from left to right; the box is added last so it
            // fills the rest.
            result.Children.Add(MoreButton);
            result.Children.Add(LessButton);
            result.Children.Add(NowButton);
            result.Children.Add(Editor);
            
            return result;
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return 150;
        }

        /// <summary>
        /// An empty box yields zero; otherwise the stored time's hours and minutes, so 08:15:40
        /// gives 08:15:00.
        /// </summary>
        protected override TimeSpan RetrieveValue()
        {
            TimeSpan value = new TimeSpan(0);
            if (Editor.DateTime.HasValue)
            {
                value = Editor.DateTime.Value.TimeOfDay;
            }
            value = new TimeSpan(value.Hours, value.Minutes, 0);
            return value;
        }

        /// <summary>
        /// Zero or negative clears the box, so midnight shows as empty, and RetrieveValue reads an
        /// empty box back as zero. A value of a day or more lands on a later day, but only its time
        /// part is shown and read back.
        /// </summary>
        protected override void UpdateValue(TimeSpan value)
        {
            if (value.Ticks > 0)
                Editor.DateTime = DateTime.MinValue.Add(value);
            else
                Editor.DateTime = null;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
            Editor.Background = new SolidColorBrush(color);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            // The box width is recomputed on every size change, since the space the buttons take
            // depends on which set is visible.
            ResizeEditor(sizeInfo.NewSize.Width);
        }

        /// <summary>
        /// Gives the box the width left after the visible buttons and their margins, capping the
        /// width at MaxWidth unless the control stretches. E.g. width 300, left aligned, step
        /// buttons rendered 23 wide: offset = (23 + 2) × 2 = 50, and the box gets 260 − 50 = 210.
        /// </summary>
        private void ResizeEditor(double width)
        {
            // A NaN or zero width, or a call before CreateEditor has made the box, leaves the
            // width as it is.
            if (double.IsNaN(width) || width.Equals(0) || Editor == null)
                return;

            // Only visible buttons count; if any of the three buttons is not yet created, the
            // offset is zero.
            double offset = NowButton != null && LessButton != null && MoreButton != null
                ? (NowButton.Visibility == Visibility.Visible ? NowButton.ActualWidth + NowButton.Margin.Left + NowButton.Margin.Right : 0) +
                  (LessButton.Visibility == Visibility.Visible ? LessButton.ActualWidth + LessButton.Margin.Left + LessButton.Margin.Right : 0) +
                  (MoreButton.Visibility == Visibility.Visible ? MoreButton.ActualWidth + MoreButton.Margin.Left + MoreButton.Margin.Right : 0)
                : 0;

            double maxWidth = HorizontalAlignment == HorizontalAlignment.Stretch ? width : Math.Min(width, MaxWidth);
            
            Editor.Width = Math.Max(0, maxWidth - offset);
        }
    }
}
