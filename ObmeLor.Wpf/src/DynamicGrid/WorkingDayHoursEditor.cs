/*
 * Builds the widgets for one day of a working week: a toggle button showing a check box and the
 * day name, plus From and To time editors that are enabled only while the day is marked as
 * working. Clicking the button flips the state, which updates the check box, enables or disables
 * both time editors and raises OnChanged; a reported change from either time editor also raises
 * OnChanged. SetValue and GetValue translate between these widgets and WorkingDayHours. The
 * widgets are exposed as properties but not placed, so the owner lays them out.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using Colors = System.Windows.Media.Colors;
using DockPanel = System.Windows.Controls.DockPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace ObmeLor.DynamicGrid
{
    class WorkingDayHoursEditor
    {
        public Button Box { get; private init; }
        public WorkingDayTimeEditor From { get; private init; }
        public WorkingDayTimeEditor To { get; private init; }
        public event Action OnChanged;

        private bool _isChecked;

        /// <summary>
        /// The one place that keeps the state, the check box and the enabled editors in step. It
        /// raises OnChanged on every set, even when the value is unchanged, and does so before the
        /// editors are updated.
        /// </summary>
        private bool IsChecked
        {
            get => _isChecked;
            set
            {
                _isChecked = value;
                OnChanged?.Invoke();
                From.IsEnabled = value;
                To.IsEnabled = value;
                CheckBox.IsChecked = value;
            }
        }

        private CheckBox CheckBox;
        
        public WorkingDayHoursEditor(DayOfWeek day)
        {
            // Not hit-testable, so clicks reach the enclosing button, and the check box only
            // mirrors IsChecked.
            CheckBox = new CheckBox()
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0),
                IsHitTestVisible = false,
            };
            DockPanel content = new DockPanel()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                LastChildFill = true
            };
            content.Children.Add(CheckBox);
            content.Children.Add(new TextBlock()
            {
                Text = day.ToString(),
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            });

            Box = new Button()
            {
                Content = content,
                Margin = new Thickness(5, 0, 0, 0),
                Padding = new Thickness(5),
            };
            Box.Click += Box_Click;

            // Both time editors start disabled to match the initial unchecked state.
            From = new WorkingDayTimeEditor()
            {
                Margin = new Thickness(5, 5 ,0, 0),
                IsEnabled = false
            };
            To = new WorkingDayTimeEditor()
            {
                Margin = new Thickness(5, 5 ,0, 0),
                IsEnabled = false
            };

            // Time edits arrive through DoChanged, which drops the TimeSpan and raises the
            // parameterless OnChanged.
            From.OnChanged += DoChanged;
            To.OnChanged += DoChanged;
        }

        private void Box_Click(object sender, RoutedEventArgs e)
        {
            IsChecked = !IsChecked;
        }

        private void DoChanged(TimeSpan obj)
        {
            OnChanged?.Invoke();
        }

        /// <summary>
        /// Setting IsChecked raises OnChanged once before the times are loaded. Loading the times
        /// marks each time editor as changed, so its next focus loss reports again.
        /// </summary>
        public void SetValue(WorkingDayHours value)
        {
            IsChecked = value.IsWorkingDay;
            From.SetValue(value.StartTime);
            To.SetValue(value.EndTime);
        }

        /// <summary>
        /// Times are read even for a non-working day, so such a day keeps whatever hours its
        /// editors last held.
        /// </summary>
        public WorkingDayHours GetValue()
        {
            return new WorkingDayHours()
            {
                IsWorkingDay = IsChecked,
                StartTime = From.GetValue(),
                EndTime = To.GetValue()
            };
            
        }

    }
}
