/*
 * Reads delimited text from a stream through a TextFieldParser, returning each row either as raw
 * fields or as a dictionary keyed by header name. ReadHeader fills Columns from the first line it
 * reads, and ReadLine then maps each header to the field at its position. Before a header is read,
 * Columns is empty, so ReadLine still consumes a line but returns an empty dictionary.
 */
using TextFieldParserStandard;

namespace ObmeLor.Scripting;

public class DelimitedFileReader: ITabularFileReader, IDisposable
{
    
    private TextFieldParser _parser;
    
    public Dictionary<string, int> Columns { get; set; }
    public bool EndOfData => _parser.EndOfData;

    public DelimitedFileReader(Stream stream, string delimiter)
    {
        _parser = new(stream);
        _parser.TextFieldType = FieldType.Delimited;
        _parser.SetDelimiters(delimiter);
        Columns = new();
    }

    public bool ReadHeader()
    {
        if (_parser.EndOfData)
            return false;
        // Each header text maps to its zero-based field index; ToDictionary throws if two headers
        // share the same text.
        Columns = _parser.ReadFields().Select((field, i) => (field, i)).ToDictionary(x => x.field, x => x.i);
        return true;
    }

    public bool SkipLine()
    {
        if (_parser.EndOfData)
            return false;
        // Consumes the raw line without splitting it into fields.
        _parser.ReadLine();
        return true;
    }

    public Dictionary<string, object?> ReadLine()
    {
        var values = _parser.ReadFields();
        return Columns.ToDictionary(x => x.Key,
            x =>
            {
                // A short row leaves trailing columns null, e.g. three headers with the row "a,b"
                // give the third column null.
                if (x.Value >= values.Length)
                    return null;
                return (object)values[x.Value];
            });
    }

    public void Dispose() => _parser.Dispose();

    public IList<string> ReadLineValues()
    {
        return _parser.ReadFields();
    }
}
