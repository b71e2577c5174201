/*
 * A CsvHelper converter for dates that treats DateTime.MinValue as the blank value in both
 * directions, and writes dates day first.
 */
using System;

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

using ObmeLor.Core;

namespace ObmeLor.Poster.Timberline;
public class TimberlinePosterDateConverter : DefaultTypeConverter
{
    public override object? ConvertFromString(string? text, IReaderRow? row, MemberMapData? memberMapData)
    {
        // Blank or whitespace-only text reads as MinValue, and ConvertToString turns that back
        // into an empty string.
        if (CoreUtils.IsNullOrWhiteSpace(text))
            return DateTime.MinValue;
        return DateTime.Parse(text);
    }
    

    public override string ConvertToString(object? value, IWriterRow? row, MemberMapData? memberMapData)
    {
        if (value is DateTime date)
        {
            if (date == DateTime.MinValue)
                return "";
        }
        // The day-first pattern only applies to DateTime values, and any time of day is dropped.
        return string.Format("{0:dd/MM/yyyy}", value);
    }

}
