// Stand-in for Syncfusion's grid-to-Excel converter (Syncfusion.SfGridConverter.WPF, paid and not served): writes the grid's visible columns and records into a workbook of the XlsIO stand-in.
using Syncfusion.Data;
using Syncfusion.XlsIO;

namespace Syncfusion.UI.Xaml.Grid.Converter
{
    public class ExcelExportingOptions
    {
        public ExcelVersion ExcelVersion { get; set; } = ExcelVersion.Excel2013;
        public bool ExportStackedHeaders { get; set; }
    }

    public static class GridExcelExportExtensions
    {
        /// <summary>One header row of column captions, then one row per record, in the view's order.</summary>
        public static ExcelEngine ExportToExcel(this SfDataGrid grid, ICollectionViewAdv view, ExcelExportingOptions options)
        {
            var engine = new ExcelEngine();
            engine.Excel.DefaultVersion = options.ExcelVersion;
            var sheet = engine.Excel.Workbooks.Create(1).Worksheets[0];
            var columns = grid.Columns.Where(c => !c.IsHidden).ToList();
            var values = view.GetPropertyAccessProvider();
            for (var col = 0; col < columns.Count; col++)
            {
                sheet.Range[1, col + 1].Text = string.IsNullOrEmpty(columns[col].HeaderText) ? columns[col].MappingName : columns[col].HeaderText;
                for (var row = 0; row < view.Records.Count; row++)
                    sheet.Range[row + 2, col + 1].Value2 = values.GetValue(view.Records[row].Data, columns[col].MappingName);
            }
            return engine;
        }
    }
}
