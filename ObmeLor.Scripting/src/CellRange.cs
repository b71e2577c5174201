/*
 * Holds the inclusive, zero-based row and column bounds of a rectangular block of cells, as
 * Sheet.GetMergedCells copies them from NPOI merged regions.
 */
using NPOI.SS.Formula.Functions;

namespace ObmeLor.Scripting
{
    public class CellRange
    {
        public int FirstRow { get; set; }
        public int LastRow { get; set; }
        public int FirstColumn { get; set; }
        public int LastColumn { get; set; }

        public CellRange(int firstRow, int lastRow, int firstColumn, int lastColumn)
        {
            FirstRow = firstRow;
            LastRow = lastRow;
            FirstColumn = firstColumn;
            LastColumn = lastColumn;
        }
    }
}
