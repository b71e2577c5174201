/*
 * Binding converter that shows a placeholder message when a due date is unset and otherwise
 * returns the bound value unchanged; it converts in one direction only.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PRS.Avalonia.Modules
{
    public class EmptyDueDateConverter: IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if(value is DateTime)
            {
                
                // DateTime.MinValue is treated as "no date".
                if((DateTime)value == DateTime.MinValue)
                    return "No Due Date set";
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
