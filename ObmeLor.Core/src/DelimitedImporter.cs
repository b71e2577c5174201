using System.Collections.Generic;
using System.IO;
using TextFieldParserStandard;

namespace ObmeLor.Core;

/// <summary>
/// Reads delimited rows through TextFieldParser, which handles quoted fields.
/// </summary>
public abstract class DelimitedImporter<T> : BaseImporter<T> where T: Entity, IRemotable, IPersistent, new()
{
    private TextFieldParserStandard.TextFieldParser? _parser;
    protected abstract string Delimiter { get; }
    
    public override bool Open(Stream stream)
    {
        _parser = new TextFieldParser(stream);
        _parser.TextFieldType = FieldType.Delimited;
        _parser.SetDelimiters(Delimiter);

        return true;
    }

    public override void Close()
    {
        _parser?.Dispose();
        _parser = null;
    }

    public override bool ReadHeader()
    {
        // Headers may be offset if there are a bunch of rows at the top of the file
        for (int headerRow = 1; headerRow < HeaderRow; headerRow++)
        {
            if (_parser.EndOfData)
                return false;
            _parser.ReadLine();
        }
        
        if (_parser.EndOfData)
            return false;
        
        // The header is parsed with the same delimiter and quoting rules as the data rows.
        Fields = _parser.ReadFields();
        return true;
    }

    public override bool MoveNext()
    {
        return !_parser.EndOfData;
    }

    public override Dictionary<string, string> ReadLine()
    {
        var result = new Dictionary<string, string>();
        var values = _parser.ReadFields();
        // Values are matched to header names by position; trailing values with no header are
        // dropped.
        for (int i = 0; i < Fields.Length && i < values.Length; i++)
        {
            result[Fields[i]] = values[i];
        }

        return result;
    }

}
