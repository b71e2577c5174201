/*
 * One-way binding converter that yields true for any DateTime other than DateTime.MinValue, which
 * this code treats as no date. Converting back throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PrivaTor;

[ValueConversion(typeof(DateTime), typeof(bool))]
public class DateHasValueConverter: IValueConverter
{

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // The unboxing cast throws if the value is null or is not a DateTime.
        return !((DateTime)value).Equals(DateTime.MinValue);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }

}
