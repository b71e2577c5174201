/*
 * Row contract for scripts: reading a column as text, date or number, finding a column by header
 * name, getting or creating cells, and reaching the owning sheet.
 */
using System;
using System.Collections.Generic;

namespace ObmeLor.Scripting
{
    public interface IRow
    {
        int RowNumber { get; }
        int FirstColumn { get; }
        int LastColumn { get; }

        string ExtractString(int column, bool uppercase = false);
        DateTime ExtractDateTime(int column);
        double? ExtractDouble(int column);

        int GetColumn(string name, bool throwException = true);

        ICell? GetCell(int column);
        ICell NewCell(int column);

        IEnumerable<ICell> Cells();

        ISheet Sheet { get; }

        public ICell? this[int column] => GetCell(column);

    }    
}
