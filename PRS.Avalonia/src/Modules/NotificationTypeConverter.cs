/*
 * Turns a notification's entity-name string into an SVG icon for Avalonia bindings, using the
 * generic notification image for empty or unrecognised names and handing back any non-string value
 * unchanged.
 */
#region

using ObmeLor.Avalonia;
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Svg.Skia;
using Selnoto.Classes;
using ObmeLor.Core;

#endregion

namespace PRS.Avalonia.Modules;

public class NotificationTypeConverter : IValueConverter
{
    /// <summary>
    /// Keys are entity names from CoreUtils.EntityName, and several types share one icon. The ""
    /// entry must stay, because Convert falls back to it.
    /// </summary>
    private readonly Dictionary<string, SvgImage>
        _images =
            new Dictionary<string, SvgImage>
                { { "", Images.notification },
                  { CoreUtils.EntityName(typeof(Delivery)), Images.delivery },
                  { CoreUtils.EntityName(typeof(Kanban)), Images.task },
                  { CoreUtils.EntityName(typeof(KanbanForm)), Images.task },
                  { CoreUtils.EntityName(typeof(LeaveRequest)), Images.holiday },
                  { CoreUtils.EntityName(typeof(LeaveRequestForm)), Images.holiday },
                  { CoreUtils.EntityName(typeof(EmployeeForm)), Images.person },
                  { CoreUtils.EntityName(typeof(EmployeeQualification)), Images.badge },
                  { CoreUtils.EntityName(typeof(JobForm)), Images.construction } };

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string text)
        {
            // Text that matches no key, such as an unlisted entity name, gets the "" entry's
            // notification image.
            if (_images.TryGetValue(text ?? string.Empty, out var image) == false)
                image = _images[""];
            return image;
        }

        // Null and other non-string values are returned as they came.
        return value;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Binding back from an image is not supported, so this converter only works one way.
        throw new NotSupportedException();
    }
}
