/*
 * Supplies the shared base for every calendar appointment: the typed model, the assigned employee,
 * display text, icon and brushes. Colours come from a selector passed in by each subclass. It
 * parses the selector's colour string once at construction into a background, and derives a
 * matching border and foreground from it. Subclasses call UpdateColour again when the colour
 * source changes. Property notifications are raised by hand through OnPropertyChanged.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Selnoto.Classes;

using ObmeLor.WPF;

using PropertyChanged;

namespace PrivaTor
{
    public interface ICalendarAppointment<T> : ICalendarAppointment
    {
        public T Model { get; }
        /// <summary>
        /// Explicit implementation hands the typed model to code that only sees the non-generic
        /// interface.
        /// </summary>
        object ICalendarAppointment.Model => Model;
    }

    /// <summary>
    /// Stops the PropertyChanged weaver from adding notifications, so only the explicit
    /// OnPropertyChanged calls raise them.
    /// </summary>
    [DoNotNotify]
    public abstract class CalendarAppointment<T> : ICalendarAppointment<T>, INotifyPropertyChanged
    {
        public abstract TimeSpan StartTime { get; set; }
        public abstract TimeSpan EndTime { get; set; }
        public abstract DateTime Date { get; set; }

        public abstract bool CanAdjust { get; }

        private Selnoto.Classes.Employee? _employee;
        public virtual Selnoto.Classes.Employee Employee
        {
            get => _employee;
            set
            {
                _employee = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Media.ImageSource Image { get; set; }

        public string Subject { get; set; }
        public string Notes { get; set; }
        public T Model { get; }

        private System.Windows.Media.Brush _background;
        public System.Windows.Media.Brush Background
        {
            get => _background;
            // Setting the background also sets the border. A solid brush gives a border darkened
            // by half of that colour; any other brush gives a black border.
            [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_background), nameof(BorderBrush))]
            private set
            {
                _background = value;
                if (value is System.Windows.Media.SolidColorBrush Solid)
                {
                    BorderBrush = ImageUtils.AdjustBrightness(Solid.Color, -0.5F).ToBrush();
                }
                else
                {
                    BorderBrush = System.Windows.Media.Colors.Black.ToBrush();
                }
            }
        }
        public System.Windows.Media.Brush BorderBrush { get; private set; }
        public System.Windows.Media.Brush Foreground { get; private set; }

        private Func<T, string> Colour;
        public CalendarAppointment(T model, Employee employee, Func<T, string> color)
        {
            Model = model;
            // Assigned to the field directly, so construction raises no Employee notification.
            _employee = employee;
            Colour = color;

            UpdateColour();
        }

        [System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(_background), nameof(Foreground), nameof(BorderBrush))]
        protected void UpdateColour()
        {
            var colour = Colour(Model);
            // A blank colour falls back to white. Otherwise the string is parsed by the WPF colour
            // converter, which throws on text it cannot read.
            var color = string.IsNullOrWhiteSpace(colour) ? System.Windows.Media.Colors.White : (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(colour);
            Background = new System.Windows.Media.SolidColorBrush(color);
            // Text colour is chosen from the background colour so it stays readable against it.
            Foreground = new System.Windows.Media.SolidColorBrush(ImageUtils.GetForegroundColor(color));
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
