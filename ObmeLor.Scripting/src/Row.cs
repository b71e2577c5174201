/*
 * Wraps NPOI sheets and rows behind the scripting ISheet and IRow interfaces. Sheet hands out Row
 * wrappers through Rows, RowEnumerator, NewRow and GetRow, and each wrapper carries a
 * back-reference to that Sheet. Row in turn wraps NPOI cells as Cell objects. Typed extractors on
 * Row read a column as text, date or number, and header lookup maps a column title to its index.
 */
using System;

using ObmeLor.Core;

using NPOI;
using NPOI.SS.UserModel;

namespace ObmeLor.Scripting;

/// <summary>
/// Adapts NPOI's non-generic row enumerator to a generic one; Current builds a fresh Row wrapper on
/// every read, so two reads give distinct objects over the same NPOI row.
/// </summary>
public class RowEnumerator : System.Collections.Generic.IEnumerator<Row>
{
    public Sheet Sheet { get; }
    private System.Collections.IEnumerator _enumerator { get; set; }
    public Row Current => new Row(_enumerator.Current as NPOI.SS.UserModel.IRow, Sheet);

    internal RowEnumerator(System.Collections.IEnumerator enumerator, Sheet sheet)
    {
        _enumerator = enumerator;
        Sheet = sheet;
    }

    public bool MoveNext()
    {
        return _enumerator.MoveNext();
    }

    public void Reset()
    {
        _enumerator.Reset();
    }

    object? System.Collections.IEnumerator.Current => new Row(_enumerator.Current as NPOI.SS.UserModel.IRow, Sheet);

    public void Dispose()
    {
        
    }
}


/// <summary>
/// Holds the NPOI sheet and the Spreadsheet it belongs to; rows created here reach both through
/// their Sheet property.
/// </summary>
public class Sheet : ObmeLor.Scripting.ISheet
{
    private NPOI.SS.UserModel.ISheet _sheet;

    public string Name => _sheet.SheetName;

    public int FirstRow => _sheet.FirstRowNum;
    public int LastRow => _sheet.LastRowNum;

    public Spreadsheet Spreadsheet { get; }
    ISpreadsheet ISheet.Spreadsheet => Spreadsheet;

    internal Sheet(NPOI.SS.UserModel.ISheet sheet, Spreadsheet spreadsheet)
    {
        _sheet = sheet;
        Spreadsheet = spreadsheet;
    }

    /// <summary>
    /// Enumerator for the Rows in a sheet.
    /// </summary>
    /// <remarks>We can't use the NPOI Enumerator, because we need to guarantee cells in the row are not null. They're guaranteed to be non-null in the V2 Enumerator</remarks>
    public System.Collections.Generic.IEnumerable<ObmeLor.Scripting.IRow> Rows()
    {
        // Each NPOI row is wrapped in a new Row linked to this sheet; NPOI enumerates only rows
        // that exist, so gaps are skipped rather than yielded as empty rows.
        var enumerator = _sheet.GetRowEnumerator();
        for (int i = 0; enumerator.MoveNext() && i <= int.MaxValue; i++)
        {
            var row = enumerator.Current as NPOI.SS.UserModel.IRow;
            yield return new Row(row, this);
        }
    }
    
    public System.Collections.Generic.IEnumerator<ObmeLor.Scripting.IRow> RowEnumerator()
    {
        return new RowEnumerator(_sheet.GetRowEnumerator(), this);
    }


    public ObmeLor.Scripting.IRow NewRow()
    {
        // Appends after the last row. On a sheet with no rows, NPOI reports LastRowNum as 0, so
        // the new row is placed at 0 in that case.
        var next = _sheet.PhysicalNumberOfRows == 0 ? 0 : _sheet.LastRowNum + 1;
        return new Row(_sheet.CreateRow(next), this);
    }

    /// <summary>
    /// Returns null for an index with no defined row, even one lying between FirstRow and LastRow.
    /// </summary>
    public ObmeLor.Scripting.IRow? GetRow(int row)
    {
        var r = _sheet.GetRow(row);
        if (r == null) return null;
        return new Row(r, this);
    }

    /// <summary>
    /// The bounds are inclusive and zero-based, and the sheet itself is returned so calls can be
    /// chained.
    /// </summary>
    public ISheet MergeCells(int firstRow, int lastRow, int firstColumn, int lastColumn)
    {
        var addr = new NPOI.SS.Util.CellRangeAddress(firstRow, lastRow, firstColumn, lastColumn);
        _sheet.AddMergedRegion(addr);
        return this;
    }

    public System.Collections.Generic.IEnumerable<ObmeLor.Scripting.CellRange> GetMergedCells()
    {
        foreach (var address in _sheet.MergedRegions)
        {
            yield return new CellRange(address.FirstRow, address.LastRow, address.FirstColumn, address.LastColumn);
        }
    }

    /// <summary>
    /// A row that has never been created has no height of its own, so the sheet's default height in
    /// points is reported instead.
    /// </summary>
    public float GetRowHeight(int row)
    {
        var nrow = _sheet.GetRow(row);
        return nrow?.HeightInPoints ?? _sheet.DefaultRowHeightInPoints;
    }
    
    public float GetDefaultRowHeight()
    {
        return _sheet.DefaultRowHeightInPoints;
    }

    /// <summary>
    /// NPOI stores widths in 1/256ths of a character, so a raw width of 2560 returns 10.0; hidden
    /// columns report 0 and a non-positive raw width reports float.MinValue.
    /// </summary>
    public float GetColumnWidth(int column)
    {
        if (_sheet.IsColumnHidden(column))
            return 0.0f;
        var s = _sheet.GetColumnWidth(column) / 256.0;
        if (s <= 0.0) return float.MinValue;
        return (float)s;
    }
    
    public ISheet SetColumnWidth(int column, float charWidth)
    {
        // Inverse of GetColumnWidth: 10.5 characters becomes Math.Round(2688.0) = 2688 units.
        _sheet.SetColumnWidth(column, (int)Math.Round(charWidth * 256.0f));
        return this;
    }
}

public class Row : ObmeLor.Scripting.IRow
{
    private NPOI.SS.UserModel.IRow _row;

    public int RowNumber => _row.RowNum;
    /// <summary>
    /// These come straight from NPOI, where LastCellNum is one past the last cell's index and both
    /// are -1 on a row with no cells.
    /// </summary>
    public int FirstColumn => _row.FirstCellNum;
    public int LastColumn => _row.LastCellNum;

    public Sheet Sheet { get; }
    ISheet IRow.Sheet => Sheet;
     
    internal Row(NPOI.SS.UserModel.IRow row, Sheet sheet)
    {
        _row = row;
        Sheet = sheet;
    }
    
    public string ExtractString(int column, bool uppercase = false)
    {
        try
        {
            string output = "";
            // CREATE_NULL_AS_BLANK turns a missing cell into a blank one whose string value is
            // empty, so an absent cell yields "" instead of throwing.
            var cell = _row.GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            // Numbers become text through ToString in the current culture; every other type goes
            // through StringCellValue, which can throw for types NPOI cannot read as text and then
            // lands in the catch.
            if (cell.CellType == NPOI.SS.UserModel.CellType.Numeric)
                output = cell.NumericCellValue.ToString();
            else
                output = cell.StringCellValue;
            // Whitespace-only text is reported as an empty string, so callers only need to test
            // for "".
            if (string.IsNullOrWhiteSpace(output))
                output = "";
            
            return uppercase ? output.ToUpper() : output;
        }
        catch (Exception e)
        {
            // Failures are rethrown as a plain Exception carrying the sheet name, the one-based
            // row and the zero-based column: row index 4, column 2 on sheet Data gives "Row
            // Data:[5:2]: " followed by the original message.
            throw new Exception(string.Format("Row {0}:[{1}:{2}]: {3}", _row.Sheet.SheetName, _row.RowNum + 1, column, e.Message));
        }
    }
    
    public DateTime ExtractDateTime(int column)
    {
        try
        {
            var cell = _row.GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            try
            {
                // A cell with no date value maps to DateTime.MinValue; if reading a date throws,
                // as for text cells, the cell's text is parsed instead.
                return cell.DateCellValue ?? DateTime.MinValue;
            }
            catch
            {
                // A failed parse leaves res at default(DateTime), which equals DateTime.MinValue,
                // so unreadable text and empty dates look the same to callers.
                DateTime.TryParse(cell.StringCellValue, out DateTime res);
                return res;
            }
        }
        catch (Exception e)
        {
            throw new Exception(string.Format("Row {0}:[{1}:{2}]: {3}", _row.Sheet.SheetName, _row.RowNum + 1, column, e.Message));
        }
    }

    public double? ExtractDouble(int column)
    {
        try
        {
            double output = 0.0;
            var cell = _row.GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            
            // Formula cells are read through their cached numeric result; blank cells and types
            // other than number, formula or string fall through as 0.0.
            if (cell.CellType == NPOI.SS.UserModel.CellType.Numeric || cell.CellType == NPOI.SS.UserModel.CellType.Formula)
                output = cell.NumericCellValue;
            else if (cell.CellType == NPOI.SS.UserModel.CellType.String)
            {
                // double.Parse uses the current culture; text it cannot read, such as "n/a" or an
                // empty string, throws FormatException, which is caught below to return null.
                output = double.Parse(cell.StringCellValue);
            }
            
            return output;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (Exception e)
        {
            throw new Exception(string.Format("Row {0}:[{1}:{2}]: {3}", _row.Sheet.SheetName, _row.RowNum + 1, column, e.Message));
        }
    }
    
    public int GetColumn(string name, bool throwException = true)
    {
        foreach(var cell in _row)
        {
            // Header matching ignores case and surrounding whitespace and returns the first match.
            // Numeric cells are compared by their number text.
            var text = cell.CellType == NPOI.SS.UserModel.CellType.Numeric ? cell.NumericCellValue.ToString() : cell.StringCellValue;
            if(!String.IsNullOrWhiteSpace(text) && text.ToUpper().Trim().Equals(name.ToUpper().Trim()))
                return cell.ColumnIndex;
        }

        // -1 signals not found only when throwException is false; otherwise the caller gets an
        // exception naming the missing header.
        if (!throwException) return -1;
        
        throw new Exception("Unable to find Column: " + name);
    }

    public ObmeLor.Scripting.ICell? GetCell(int column)
    {
        // Unlike the Extract methods this does not create missing cells: an undefined column gives
        // null.
        var cell = _row.GetCell(column);
        if (cell == null) return null;
        return new Cell(cell, this);
    }

    public ObmeLor.Scripting.ICell NewCell(int column)
    {
        // Wraps whatever NPOI's CreateCell returns for this column, linked to this row.
        return new Cell(_row.CreateCell(column), this);
    }

    public System.Collections.Generic.IEnumerable<ObmeLor.Scripting.ICell> Cells()
    {
        // Yields only cells NPOI has defined, so gaps between columns are skipped rather than
        // returned as blanks.
        foreach (var cell in _row)
        {
            yield return new Cell(cell, this);
        }
    }
}
