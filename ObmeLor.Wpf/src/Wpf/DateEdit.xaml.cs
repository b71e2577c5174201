/*
 * A modal date-picking dialog built on a WPF Calendar. The constructor preselects the given date.
 * Execute shows the dialog and writes the selected date back through the ref parameter only when
 * OK is pressed. A mouse-capture handler keeps the calendar from swallowing the next click.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObmeLor.Wpf;

namespace ObmeLor.WPF
{
    /// <summary>
    /// Interaction logic for DateEdit.xaml
    /// </summary>
    public partial class DateEdit : ThemableWindow
    {

        public DateEdit(string title, DateTime value)
        {
            InitializeComponent();
            Title = title;
            Value = value;
        }

        public DateTime Value
        {
            // With no selected date this returns DateTime.MinValue rather than failing.
            get => Calendar.SelectedDate ?? DateTime.MinValue;
            set => Calendar.SelectedDate = value;
        }

        private void OK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        public static bool Execute(string title, ref DateTime value)
        {
            var view = new DateEdit(title, value);
            // A null dialog result counts as cancelled, and the caller's value stays untouched.
            if (view.ShowDialog() ?? false)
            {
                value = view.Value;
                return true;
            }
            return false;
        }

        /// <summary>
        /// The WPF Calendar keeps mouse capture after a day or month is clicked. The first click on
        /// another control, such as OK, would then only end that capture. Releasing it here lets
        /// that click act at once.
        /// </summary>
        private void Calendar_GotMouseCapture(object sender, MouseEventArgs e)
        {
            if (e.OriginalSource is CalendarDayButton || e.OriginalSource is CalendarItem)
            {
                (e.OriginalSource as UIElement)!.ReleaseMouseCapture();
            }
        }
    }
}
