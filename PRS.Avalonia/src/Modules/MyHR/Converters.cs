/*
 * Two one-way Avalonia binding converters for DateTime values. One shows a cross image for
 * DateTime.MinValue and a tick image for any other date. The other turns a date into a short
 * weekday label. Each exposes a static Instance that bindings can share, and ConvertBack throws,
 * so neither supports two-way binding.
 */
using ObmeLor.Avalonia;
using System;

using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;

namespace PRS.Avalonia.Modules.MyHR;

public class ConvertDateToApproval : IValueConverter
{
    public static readonly ConvertDateToApproval Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DateTime date)
        {
            // DateTime.MinValue is treated as "no date", so it shows the cross; every other date,
            // past or future, shows the tick.
            if (date == DateTime.MinValue)
            {
                return Images.cross;
            }

            return Images.tick;
        }

        // Non-DateTime input, including null, passes through unchanged.
        return value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        // One-way only: two-way bindings using this converter throw here.
        throw new NotSupportedException();
    }
}

public class WeekdayNameShortener : IValueConverter
{
    public static readonly WeekdayNameShortener Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is DateTime date)
        {
            // Thursday becomes the four-letter "Thur" while the other days get three letters; the
            // discard arm returns the original value only for a DayOfWeek outside the seven named
            // ones.
            return date.DayOfWeek switch
            {
                DayOfWeek.Sunday => "Sun",
                DayOfWeek.Monday => "Mon",
                DayOfWeek.Tuesday => "Tue",
                DayOfWeek.Wednesday => "Wed",
                DayOfWeek.Thursday => "Thur",
                DayOfWeek.Friday => "Fri",
                DayOfWeek.Saturday => "Sat",
                _ => value
            };
        }

        // Unlike ConvertDateToApproval, non-DateTime input, including null, gives an empty string
        // rather than passing through.
        return "";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter,
        System.Globalization.CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
