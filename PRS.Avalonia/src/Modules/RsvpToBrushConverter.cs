/*
 * Maps an RSVP timestamp to a brush for one-way bindings: any DateTime other than
 * DateTime.MinValue gives green, while MinValue, null or any other value gives red.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace PRS.Avalonia.Modules
{
    public class RsvpToBrushConverter : IValueConverter
    {
        public static readonly RsvpToBrushConverter Instance = new();
     
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is DateTime dt && dt != DateTime.MinValue)
                return global::Avalonia.Media.Brushes.Green;
            return global::Avalonia.Media.Brushes.Red;
        }
     
        /// <summary>
        /// Binding back is unsupported and throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
