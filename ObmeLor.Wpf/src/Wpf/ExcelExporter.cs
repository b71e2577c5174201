/*
 * Turns one or more tables into worksheets of one workbook, asks the user where to save it and
 * then opens the saved file. DoExport makes one sheet per table and passes each sheet index, table
 * and optional entity type to ExportSheet in input order, then shows the save dialog. The other
 * two overloads wrap a single table. When a type is given, its schema editors decide how note and
 * rich-text columns are turned into cell text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using ObmeLor.Core;
using Microsoft.Win32;
using Syncfusion.XlsIO;

namespace ObmeLor.WPF;

public static class ExcelExporter
{
    /// <summary>
    /// Headers go in row 1 and data from row 2, with 1-based columns, so table row r and column c
    /// land in cell (r + 2, c + 1). The sheet name is the last dot-separated part of the entity
    /// name (e.g. "A.B.Job" gives "Job"), or the table name when no type is given.
    /// </summary>
    private static void ExportSheet(int i, IWorkbook workbook, Type T, CoreTable data)
    {
        IWorksheet wsEmployee = workbook.Worksheets[i];
        wsEmployee.Name = T?.EntityName().Split('.').Last() ?? data.TableName;
        for (int c = 0; c < data.Columns.Count; c++)
        {
            var Property = data.Columns[c].ColumnName;
            var Editor = T != null ? DatabaseSchema.Property(T, Property)?.Editor : null;
            wsEmployee.Range[1, c + 1].Text = Property;
            for (int r = 0; r < data.Rows.Count; r++)
            {
                var Value = data.Rows[r].Get<object>(Property);
                // Without a type the editor is null, so every cell takes the raw-value branch.
                if (Editor is NotesEditor)
                    wsEmployee.Range[r + 2, c + 1].Text = String.Join("\n", Value as string[] ?? Array.Empty<string>());
                else if (Editor is RichTextEditor)
                    wsEmployee.Range[r + 2, c + 1].Text = CoreUtils.StripHTML(Value as string);
                else
                    wsEmployee.Range[r + 2, c + 1].Value2 = Value;
            }
        }
        wsEmployee.UsedRange.AutofitColumns();
        foreach (IRange column in wsEmployee.UsedRange.Columns)
        {
            // Autofit runs first, then each column is widened by 5 and kept within 0 to 255.
            column.ColumnWidth = Math.Clamp(column.ColumnWidth + 5, 0.0, 255.0);
        }
        foreach (IRange row in wsEmployee.UsedRange.Rows)
        {
            row.RowHeight += 5;
            row.VerticalAlignment = ExcelVAlign.VAlignTop;
        }
    }

    public static void DoExport(IEnumerable<Tuple<Type, CoreTable>> data, string filename)
    {
        ExcelEngine excelEngine = new ExcelEngine();
        IApplication application = excelEngine.Excel;
        var tables = data.ToArray();
        // One sheet is created per table, so ExportSheet can index Worksheets[i] directly as i
        // counts 0, 1, … in input order.
        IWorkbook workbook = application.Workbooks.Create(tables.Length);
        workbook.Version = ExcelVersion.Excel2007;
        int i = 0;
        foreach (var (T, table) in tables)
        {
            ExportSheet(i++, workbook, T, table);
        }
        var SaveFileDialog = new SaveFileDialog
        {
            Filter = "Excel Files (*.xlsx)|*.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = $"{CoreUtils.SanitiseFileName(filename)} {DateTime.Now:yyyy-MM-dd hh-mm-ss}.xlsx"
        };
        // A cancelled dialog saves nothing. A failure while saving or opening the file is shown in
        // a message box and is not thrown.
        if (SaveFileDialog.ShowDialog() is true)
        {
            try
            {
                workbook.SaveAs(SaveFileDialog.FileName, ExcelSaveType.SaveAsXLS);
                Process.Start(new ProcessStartInfo(SaveFileDialog.FileName) { UseShellExecute = true });
            }
            catch (Exception e)
            {
                System.Windows.MessageBox.Show("Error saving spreadsheet!\n\n" + e.Message);
            }
        }
    }
    
    public static void DoExport<T>(CoreTable data, string filename)
    {
        DoExport(new Tuple<Type, CoreTable>[]{new (typeof(T), data)}, filename);
    }
    
    public static void DoExport(CoreTable data, string filename)
    {
        DoExport(new Tuple<Type, CoreTable>[]{new (null, data)}, filename);
    }
    
}
