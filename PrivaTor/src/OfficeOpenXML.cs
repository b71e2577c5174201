using System;
using System.Data;
using System.IO;
using ClosedXML.Excel;

namespace PrivaTor
{
    /// <summary>
    /// Writes a DataSet to an Excel workbook (one worksheet per table, column names in the first
    /// row), as the Logikal client does to attach its elevation data.
    /// </summary>
    public class OfficeOpenXML
    {
        private static readonly OfficeOpenXML _instance = new();

        public static OfficeOpenXML GetInstance() => _instance;

        /// <summary>
        /// With <paramref name="asTables"/> each sheet is formatted as an Excel table; otherwise the
        /// cells are written plain.
        /// </summary>
        public MemoryStream GetExcelStream(DataSet data, bool asTables)
        {
            using var workbook = new XLWorkbook();
            foreach (DataTable table in data.Tables)
            {
                var name = table.TableName.Length > 31 ? table.TableName[..31] : table.TableName;
                var sheet = workbook.Worksheets.Add(name);
                if (asTables)
                {
                    sheet.Cell(1, 1).InsertTable(table);
                    continue;
                }
                for (var col = 0; col < table.Columns.Count; col++)
                {
                    sheet.Cell(1, col + 1).Value = table.Columns[col].ColumnName;
                    for (var row = 0; row < table.Rows.Count; row++)
                        sheet.Cell(row + 2, col + 1).Value = XLCellValue.FromObject(table.Rows[row][col] is DBNull ? null : table.Rows[row][col]);
                }
            }
            var stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream;
        }
    }
}
