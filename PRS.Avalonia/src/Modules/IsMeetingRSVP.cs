/*
 * Avalonia value converter that turns a bound value into a boolean: true for any DateTime other
 * than DateTime.MinValue, false for everything else; converting back is not supported.
 */
using System;

using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;

using Selnoto.Classes;

using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

public class IsMeetingRSVP : global::Avalonia.Data.Converters.IValueConverter
{
    /// <summary>
    /// Shared instance for bindings; the converter holds no state, so one object serves every use.
    /// </summary>
    public static readonly IsMeetingRSVP Instance = new IsMeetingRSVP();

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A null or non-DateTime value fails the pattern match and yields false, as does
        // DateTime.MinValue.
        if (value is DateTime val && val != DateTime.MinValue)
            return true;
        return false;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
