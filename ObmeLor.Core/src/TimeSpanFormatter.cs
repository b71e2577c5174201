/*
 * Formats TimeSpan values in composite format strings when an instance is passed as the provider
 * to string.Format. GetFormat returns this same object for ICustomFormatter, and Format then
 * receives each item. Any argument that is not a TimeSpan, has a blank format or came with another
 * provider goes to GetDefault, which rebuilds "{0:format}" and formats it again without this
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class TimeSpanFormatter: IFormatProvider, ICustomFormatter
{
    const string DefaultFormat = "{{0:{0}}}";

    public string Format(string? format, object? arg, IFormatProvider? formatProvider)
    {
        // Default formatting?
        if (string.IsNullOrWhiteSpace(format) || formatProvider != this || !(arg is TimeSpan) || arg == null)
            return GetDefault(format, arg);

        TimeSpan span = (TimeSpan)arg;

        // Only the text before the first comma is used, and it is lower-cased, so "HH:MM" works
        // like "hh:mm".
        string code = format.Split(',').First().ToLower();
        string result;

        if (!string.IsNullOrWhiteSpace(code))
        {
            List<string> segments = new();
            // Removing backslashes lets escaped colons such as "hh\:mm" split like "hh:mm". Codes
            // that match no branch add no segment. For 1.02:03:04.005, "hhh:mm" gives "26:03".
            string[] codes = code.Replace("\\", "").Split(':');
            try
            {
                foreach (string c in codes)
                {
                    if (c.Equals("d"))
                    {
                        segments.Add(span.Days.ToString());
                    }
                    else if (c.Equals("dd"))
                    {
                        segments.Add(span.Days.ToString("D2"));
                    }
                    else if (c.Equals("h"))
                    {
                        segments.Add(span.Hours.ToString());
                    }
                    else if (c.Equals("hh"))
                    {
                        segments.Add(span.Hours.ToString("D2"));
                    }
                    else if (c.Equals("hhh"))
                    {
                        // Truncating TotalHours folds the days into the hours, so 1 day 2 hours
                        // gives 26.
                        segments.Add(((int)span.TotalHours).ToString());
                    }
                    else if (c.Equals("mm"))
                    {
                        segments.Add(span.Minutes.ToString("D2"));
                    }
                    else if (c.Equals("ss"))
                    {
                        segments.Add(span.Seconds.ToString("D2"));
                    }
                    else if (c.Equals("zzz"))
                    {
                        segments.Add(span.Milliseconds.ToString("D3"));
                    }
                }

                result = string.Join(":", segments);
            }
            catch
            {
                result = GetDefault(format, arg);
            }

        }
        else
        {
            // A format that is blank before its first comma, such as ",x", returns the standard
            // TimeSpan text, for example 1.02:03:04.0050000.
            return span.ToString();
        }

        return result;

    }

    public object? GetFormat(Type? formatType)
    {
        if (formatType == typeof(ICustomFormatter))
        {
            return this;
        }

        return null;
    }

    private string GetDefault(string? format, object? arg)
    {
        // The doubled braces make the inner call produce "{0:hh}" for the format "hh", and the
        // outer call then formats arg with it in the current culture.
        return string.Format(string.Format(TimeSpanFormatter.DefaultFormat, format), arg);
    }
}
