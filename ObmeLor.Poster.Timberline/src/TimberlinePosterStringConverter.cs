/*
 * A CsvHelper converter that reads strings unchanged and writes them cut to a maximum length, with
 * line endings turned into spaces.
 */
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

namespace ObmeLor.Poster.Timberline;

public class TimberlinePosterStringConverter : DefaultTypeConverter
{
    public int MaxLength { get; set; }
    
    public TimberlinePosterStringConverter(int maxLength)
    {
        MaxLength = maxLength;
    }
    
    public override object? ConvertFromString(string? text, IReaderRow? row, MemberMapData? memberMapData)
    {
        return text;
    }

    public override string ConvertToString(object? value, IWriterRow? row, MemberMapData? memberMapData)
    {
        return ConvertString(value, MaxLength);
    }
    
    public static string ConvertString(object? value, int maxLength)
    {
        // A null value becomes an empty string, so it is never written as null.
        var text = value?.ToString() ?? "";
        // The text is cut before line endings are replaced, so a CRLF pair counts as two
        // characters and then shrinks to one. For example, "ab\r\ncd" with a limit of 5 is cut to
        // "ab\r\nc" and then written as "ab c".
        if (text.Length > maxLength)
        {
            text = text.Substring(0, maxLength);
        }
        
        text = text.ReplaceLineEndings(" ");
        
        return text;
    }
}
