using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObmeLor.WPF;

namespace PrivaTor
{
    /// <summary>
    /// A date picker whose drop-down calendar marks the <see cref="HighlightedDates"/>, with each
    /// date's description as its tooltip.
    /// </summary>
    public class HighlightDatePicker : DatePicker
    {
        public IList<HighlightedDate> HighlightedDates { get; set; } = new List<HighlightedDate>();

        protected override void OnCalendarOpened(System.Windows.RoutedEventArgs e)
        {
            base.OnCalendarOpened(e);
            // The calendar sits in the template's popup and has day buttons only once opened.
            // Without that part, nothing is marked.
            if (Template.FindName("PART_Popup", this) is not Popup { Child: Calendar calendar })
                return;
            foreach (var button in calendar.FindVisualChildren<CalendarDayButton>())
            {
                if (button.DataContext is not DateTime date)
                    continue;
                var highlight = HighlightedDates.FirstOrDefault(x => x.Date.Date == date.Date);
                // Every day button is set each time, so a date removed from HighlightedDates loses
                // its colour on the next open. Matching ignores the time of day.
                button.Background = highlight != null ? Brushes.LightSalmon : Brushes.Transparent;
                button.ToolTip = highlight?.Description;
            }
        }
    }
}
