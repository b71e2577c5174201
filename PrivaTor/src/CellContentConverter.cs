/*
 * Turns a bound expiry date into cell text. Empty, null, non-date or MinValue input shows nothing,
 * MaxValue shows "Perm.", and any other date is shown day first with a two-digit year.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PrivaTor
{
    public class CellContentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || !(value is DateTime expiryDate)||expiryDate == DateTime.MinValue)
                return DependencyProperty.UnsetValue;
            
            // Else if permanent, return "Perm."
            if (expiryDate == DateTime.MaxValue)
                return "Perm.";
            // Under the current culture, "/" in this format becomes the culture's date separator.
            return expiryDate.ToString("dd/MM/yy");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
