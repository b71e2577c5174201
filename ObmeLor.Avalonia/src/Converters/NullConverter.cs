/*
 * A binding converter that supplies a placeholder for null. It returns the value if set, else the
 * converter parameter, else the text "-- All --". Converting back returns the value unchanged.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace ObmeLor.Avalonia.Converters;

public class NullConverter: IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value ?? parameter ?? "-- All --";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        return value;
    }
}
