/*
 * A one-way binding converter that multiplies a double by Ratio. For example, 12 with Ratio 1.5
 * gives 18.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace ObmeLor.WPF;

public class RelativeFontSize: IValueConverter
{
    public double Ratio { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unboxing needs a boxed double, and any other type throws. Ratio defaults to 0.
        return (double)value * Ratio;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
