/*
 * Reads fixed-width text lines, slicing each line into columns by the character counts in
 * ColumnWidths and trimming each slice. ReadHeader takes field names from a header line sliced the
 * same way, or numbers the columns when HasHeader is false. ReadLine pairs those names with each
 * data line's slices by position, so ColumnWidths must be set before ReadHeader and stay the same
 * while rows are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObmeLor.Core;

public class FixedWidthImporter<T> : BaseImporter<T>, IFixedWidthImporter where T : Entity, IRemotable, IPersistent, new()
{
    public FixedWidthImporter()
    {
        // The default single 1024-character column takes each line whole, up to that length.
        ColumnWidths = new[] { 1024 };
    }

    public int[] ColumnWidths { get; set; }
    private StreamReader _reader = null!;
    public override bool Open(Stream stream)
    {
        _reader = new StreamReader(stream);
        return true;
    }

    public override void Close()
    {
        if (_reader != null)
            _reader.Dispose();
        
        _reader = null!;
    }

    public override bool ReadHeader()
    {
        List<string> fields = new();
        if (HasHeader)
        {
            for (int headerRow = 1; headerRow < HeaderRow; headerRow++)
            {
                if (_reader.EndOfStream)
                    return false;
                _reader.ReadLine();
            }
            if (_reader.EndOfStream)
                return false;
            var header = _reader.ReadLine()!;
            var position = 0;
            foreach (var columnWidth in ColumnWidths)
            {
                // Widths {5, 10} take characters 0-4 and then 5-14; slices past the end of a short
                // line come out as empty strings.
                var fieldName = string.Concat(header.Skip(position).Take(columnWidth)).Trim();
                fields.Add(fieldName);
                position += columnWidth;
            }
            
        }
        else
        {
            for (int i = 0; i < ColumnWidths.Length; i++)
            {
                // Without a header the names are "Column 1", "Column 2" and so on, and no line is
                // consumed, so the first line is read as data.
                fields.Add($"Column {i + 1}");
            }
        }

        Fields = fields.ToArray();

        return true;
    }

    public override bool MoveNext()
    {
        return !_reader.EndOfStream;
    }

    public override Dictionary<string, string> ReadLine()
    {
        Dictionary<string, string> result = new();
        List<string> fields = new();
        var data = _reader.ReadLine()!;
        var position = 0;
        foreach (var columnWidth in ColumnWidths)
        {
            var field = string.Concat(data.Skip(position).Take(columnWidth)).Trim();
            fields.Add(field);
            position += columnWidth;
        }

        // Fields must have no more names than ColumnWidths has entries; ReadHeader makes the two
        // counts equal.
        for (int index = 0; index < Fields.Length; index++)
        {
            result[Fields[index]] = fields[index];
        }

        return result;
    }
    
}
