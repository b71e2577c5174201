/*
 * Formats a DateTime as invariant-culture text, by default as day/month/year without time, and
 * parses text back with the same pattern.
 */
using System;
using System.Globalization;
using ObmeLor.Core;

namespace ObmeLor.WPF;

public class DateToStringConverter : AbstractConverter<DateTime,string>
{   
    public string Format { get; }
        
    public DateToStringConverter(string? format = null)
    {
        Format = format ?? "dd/MM/yyyy";
    }
        
    public override string Convert(DateTime value)
    {
        var t = value;
        return t.IsEmpty() ? "" : string.Format(CultureInfo.InvariantCulture, "{0:" + Format + "}", t);
    }

    public override DateTime Deconvert(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return DateTime.MinValue;
        // Text that does not exactly match Format, or blank text, yields DateTime.MinValue.
        return DateTime.TryParseExact(value, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) ? result : DateTime.MinValue;
    }
}
