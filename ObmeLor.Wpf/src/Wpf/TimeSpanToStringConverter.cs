/*
 * Converts a TimeSpan to and from text according to Format. An empty Format, "hh:mm" or "HH:mm"
 * use a custom total-hours form. Any other Format is used as a TimeSpan custom format with its
 * colons escaped.
 */
using System;
using System.Globalization;

namespace ObmeLor.WPF;

public class TimeSpanToStringConverter: AbstractConverter<TimeSpan, string>
{

    public TimeSpanToStringConverter(string format)
    {
        Format = format ?? "HH:mm";
    }
    
    public string Format { get; set; }
    
    public override string Convert(TimeSpan value)
    {
        try
        {
            // 1 day and 2:05 has TotalHours of about 26.08, so it shows as "26:05", and hours
            // never wrap at 24.
            return string.IsNullOrWhiteSpace(Format) || string.Equals(Format, "hh:mm") || string.Equals(Format, "HH:mm")
                ? $"{Math.Truncate(value.TotalHours):#00}:{value.Minutes:D2}"
                : string.Format("{0:" + Format.Replace(":", "\\:") + "}", value);
        }
        catch (Exception)
        {
            // An invalid Format falls back to the constant "c" form, for example "1.02:05:00".
            return value.ToString("c");
        }
    }

    public override TimeSpan Deconvert(string value)
    {
        if (string.IsNullOrWhiteSpace(Format) || string.Equals(Format, "hh:mm") || string.Equals(Format, "HH:mm"))
        {
            // "26:05" splits into 26 hours and 5 minutes. Any other shape falls through to
            // TimeSpan.Zero.
            var timeComponents = value.Split(':');
            if (timeComponents.Length == 2 && int.TryParse(timeComponents[0], out var hours) &&
                int.TryParse(timeComponents[1], out var minutes))
            {
                return new TimeSpan(hours, minutes, 0);
            }
        }
        else
        {
            // Colons are escaped because TimeSpan custom formats require literal characters to be
            // escaped.
            if (TimeSpan.TryParseExact(value, Format.Replace(":", "\\:"), CultureInfo.InvariantCulture, TimeSpanStyles.None, out var t))
            {
                return t;
            }
        }

        return TimeSpan.Zero;
    }
}
