/*
 * Builds a TimeSelectorButton label from its Time and the button itself: a set time is formatted,
 * otherwise the button's Prompt is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

using Avalonia.Data.Converters;

using ObmeLor.Core;

namespace ObmeLor.Avalonia.Components;

public class TimeSelectorTimeSpanFormatter: IMultiValueConverter
{    
    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        TimeSpan? time = values[0] as TimeSpan?;
        TimeSelectorButton? button = values[1] as TimeSelectorButton;
        if (button is null)
            return null;

        if (time.HasValue && time.Value != TimeSpan.MinValue)
        {
            var format = button.Format.NotWhiteSpaceOr("hh\\:mm tt");
            // Adding the time to DateTime.Today lets DateTime specifiers such as tt apply. For
            // example, 14:30 with Prefix "At" gives "At 02:30 PM"; Trim drops the leading space
            // when Prefix is empty.
            return string.Format("{0} {1:" + format + "}", button.Prefix, DateTime.Today.Add(time.Value)).Trim();
        }
        return button.Prompt.NotWhiteSpaceOr("Select Time");
    }
}
