/*
 * Turns a double into a star GridLength for proportional sizing, so 25 becomes 25*; any other
 * value gives a zero length. Converting back throws, so bindings must be one-way.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace PrivaTor
{
    [ValueConversion(typeof(double), typeof(GridLength))]
    public class PercentGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double width)
                return new GridLength(width, GridUnitType.Star);
            return new GridLength(0);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
