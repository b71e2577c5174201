/*
 * Contract for one worksheet, covering creating and reading rows, column widths and row heights,
 * and merged regions. It also covers row enumeration, and its ISheet-returning setters allow
 * chained calls.
 */
using System.Collections.Generic;

namespace ObmeLor.Scripting;

public interface ISheet
{
    string Name { get; }

    int FirstRow { get; }
    int LastRow { get; }

    ISpreadsheet Spreadsheet { get; }

    IRow NewRow();
    IRow GetRow( int row );

    ISheet SetColumnWidth( int column, float charWidth );
    float GetColumnWidth( int column );
    float GetRowHeight( int row );
    float GetDefaultRowHeight();

    ISheet MergeCells( int firstRow, int lastRow, int firstColumn, int lastColumn );
    IEnumerable<CellRange> GetMergedCells();

    IEnumerable<IRow> Rows();
    IEnumerator<IRow> RowEnumerator();
}
