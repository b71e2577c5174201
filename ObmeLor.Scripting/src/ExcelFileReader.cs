/*
 * Reads rows from one sheet of a spreadsheet through a row enumerator, keeping the current row in
 * _row. Every read works on _row and then advances with SkipLine. SelectSheet resets the column
 * map and moves to the sheet's first row. ReadHeader maps non-blank header text to cell positions,
 * and ReadLine turns each mapped cell into a typed value based on its cell type. Once the
 * enumerator runs out, EndOfData becomes true and reads return empty results.
 */
using System.Diagnostics.CodeAnalysis;
using ObmeLor.Core;

namespace ObmeLor.Scripting;

public class ExcelFileReader: ITabularFileReader
{
    public Dictionary<string, int> Columns { get; set; } = new();

    
    private readonly Spreadsheet _sheet;
    private IEnumerator<IRow> _rows;
    private IRow _row;
    
    /// <summary>
    /// The attributes tell the compiler that _row is set whenever EndOfData is false; SkipLine
    /// keeps this true by assigning _row each time MoveNext succeeds.
    /// </summary>
    [MemberNotNullWhen(false, "_row")]
    public bool EndOfData { [MemberNotNullWhen(false, "_row")] get; [MemberNotNullWhen(false, "_row")] private set; }
    
    public ExcelFileReader(Stream stream)
    {
        
        _sheet = new Spreadsheet(stream);
        SelectSheet(0);
        
    }

    public void SelectSheet(int sheet)
    {
        _rows = _sheet.GetSheet(sheet).RowEnumerator();
        Columns.Clear();
        // EndOfData has to be cleared first because SkipLine only advances while not at the end;
        // that call then loads the first row into _row.
        EndOfData = false;
        SkipLine();
    }

    
    public IList<string> ReadLineValues()
    {
        var result = new List<string>();
        if (EndOfData)
            return result;
        foreach (var cell in _row.Cells())
        {
            result.Add(cell.GetValue());
        }

        SkipLine();
        return result;
    }

    public bool ReadHeader()
    {
        Columns.Clear();
        if (EndOfData)
            return false;
        var i = 0;
        foreach (var cell in _row.Cells())
        {
            var value = cell.GetValue();
            if (!value.IsNullOrWhiteSpace())
            {
                Columns.Add(value, i);
            }
            // The index also advances for blank header cells, so later columns keep their
            // positions.
            i++;
        }

        SkipLine();
        return true;
    }

    public Dictionary<string, object?> ReadLine()
    {
        // At the end of the sheet this returns an empty dictionary rather than one with null
        // values.
        if (EndOfData)
            return new Dictionary<string, object?>();
        var result = Columns.ToDictionary(x => x.Key,
            x =>
            {
                var cell = _row.GetCell(x.Value);
                // A missing cell, or a cell type not listed, gives null; formula cells give their
                // GetValue result.
                return cell is not null
                    ? cell.GetCellType() switch
                    {
                        CellType.Formula => cell.GetValue() as object,
                        CellType.Numeric => cell.GetDoubleValue(),
                        CellType.Date => cell.GetDateTimeValue(),
                        CellType.String => cell.GetValue(),
                        CellType.Boolean => cell.GetBoolValue(),
                        _ => null
                    }
                    : null;
            });
        SkipLine();
        return result;
    }

    public bool SkipLine()
    {
        if (!EndOfData)
        {
            EndOfData = !_rows.MoveNext();
            if (!EndOfData)
                _row = _rows.Current;
        }

        // Returns EndOfData, so true means no row is left; DelimitedFileReader.SkipLine instead
        // returns true when it skipped a line.
        return EndOfData;
    }

}
