using System;
using System.Collections.Generic;
using System.Windows.Data;

namespace PrivaTor
{
    /// <summary>
    /// Text of a leave cell: the abbreviation of the request's activity, or nothing when the cell
    /// has no request or its activity has no abbreviation.
    /// </summary>
    public class LeaveContentConverter : IValueConverter
    {
        public Dictionary<Guid, string> Abbreviations { get; set; } = new();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is LeaveValue val && val.ID != Guid.Empty && Abbreviations.TryGetValue(val.Activity, out var code)
                ? code
                : "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
