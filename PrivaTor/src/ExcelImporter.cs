/*
 * Reads the first worksheet of an Excel workbook as rows of field-name to text-value pairs for the
 * generic importer base. Open positions a row enumerator on the first row, ReadHeader advances to
 * the header row and maps each non-blank header text to its column index, and then MoveNext and
 * ReadLine step through data rows, converting each mapped cell to a string. The row enumerator and
 * the column map are the state shared across these calls, so they must run in that order.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ObmeLor.Core;
using NPOI.SS.UserModel;

namespace PrivaTor
{
    public class ExcelImporter<T> : BaseImporter<T> where T : Entity, IRemotable, IPersistent, new()
    {
        /// <summary>
        /// Maps header text to zero-based column index; a repeated header text keeps the index of
        /// its last occurrence.
        /// </summary>
        private readonly Dictionary<string, int> _columns = new Dictionary<string, int>();
        private IEnumerator _row;
        private DataFormatter formatter = new DataFormatter();
        private ISheet _sheet;
        private IWorkbook _workbook;

        public override bool Open(Stream stream) {
            var workbook = WorkbookFactory.Create(stream);
            var sheet = workbook.GetSheetAt(0);
            _row = sheet.GetRowEnumerator();
            // Moves onto the first row so that Current is valid before ReadHeader runs.
            _row.MoveNext();
            return true;
        }

        public override void Close() {
            if (_workbook != null)
                _workbook.Close();
            _workbook = null;
        }

        public override bool ReadHeader() {
            _columns.Clear();
            var fields = new List<string>();
            // HeaderRow counts from 1: with HeaderRow 3 the loop calls MoveNext twice, leaving the
            // third row current; if the sheet ends first, false is returned.
            for (var i = 1; i < HeaderRow; i++)
            {
                if (!MoveNext()) return false;
            }
            var enumerator = ((IRow)_row.Current).GetEnumerator();
            while (enumerator.MoveNext()) {
                var cell = enumerator.Current;
                var field = cell.ToString();
                // Blank header cells are skipped, so those columns never appear in the output of
                // ReadLine.
                if (!string.IsNullOrWhiteSpace(field))
                {
                    fields.Add(field);
                    _columns[field] = cell.ColumnIndex;
                }
                Fields = fields.ToArray();
            }

            return true;
        }

        public override bool MoveNext() {
            return _row.MoveNext();
        }

        public override Dictionary<string, string> ReadLine() {
            var result = new Dictionary<string, string>();

            // Reads whatever row the enumerator is on, so the caller must call MoveNext to move
            // past the header before the first ReadLine.
            var row = _row.Current as IRow;
            foreach (var column in Fields)
            {
                if (string.IsNullOrWhiteSpace(column)) continue;
                if (!_columns.ContainsKey(column)) continue;
                var cell = row.GetCell(_columns[column]);
                
                var value = "";
                // GetCell returns null for a cell that was never written, which is reported as an
                // empty string.
                if (cell != null)
                {
                    // Formula cells are converted by their cached result type, so the last
                    // computed value is returned rather than the formula text.
                    var cellType = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                    if (cellType == CellType.Boolean)
                    {
                        value = cell.BooleanCellValue.ToString();
                    }
                    else if (cellType == CellType.Numeric)
                    {
                        // Excel stores dates as numbers, so a date-formatted numeric cell is
                        // turned into a DateTime first.
                        if (DateUtil.IsCellDateFormatted(cell))
                            value = cell.DateCellValue.ToString();
                        else
                            value = cell.NumericCellValue.ToString();
                    }
                    else if (cellType == CellType.String)
                    {
                        value = cell.StringCellValue;
                    }
                    else
                    {
                        value = cell.ToString();
                    }
                }

                result[column] = value;
            }

            return result;
        }
    }
}
