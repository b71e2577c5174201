// Stand-in for Syncfusion.XlsIO (paid and not served): the engine, workbook, worksheet and range members the program calls, handed on to ClosedXML.
using System.Collections;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    public enum ExcelVersion { Excel97to2003, Excel2007, Excel2010, Excel2013, Excel2016, Xlsx }
    public enum ExcelSaveType { SaveAsXLS, SaveAsTemplate, SaveAsMacro }
    public enum ExcelVAlign { VAlignTop, VAlignCenter, VAlignBottom, VAlignJustify, VAlignDistributed }
    public enum ExcelHAlign { HAlignGeneral, HAlignLeft, HAlignCenter, HAlignRight, HAlignJustify }

    public interface IApplication
    {
        IWorkbooks Workbooks { get; }
        ExcelVersion DefaultVersion { get; set; }
    }

    public interface IWorkbooks
    {
        IWorkbook Create(int sheetCount);
        IWorkbook Open(Stream stream);
        IWorkbook Add();
        /// <summary>The workbooks made or opened by this application, in order.</summary>
        IWorkbook this[int index] { get; }
    }

    public interface IWorkbook
    {
        IWorksheets Worksheets { get; }
        ExcelVersion Version { get; set; }
        void SaveAs(string fileName);
        void SaveAs(string fileName, ExcelSaveType saveType);
        void SaveAs(Stream stream);
    }

    public interface IWorksheets : IEnumerable
    {
        IWorksheet this[int index] { get; }
        int Count { get; }
        IWorksheet Create(string name);
    }

    public interface IWorksheet
    {
        string Name { get; set; }
        IRanges Range { get; }
        IRange UsedRange { get; }
        void SetColumnWidth(int column, double width);
    }

    public interface IRanges
    {
        IRange this[int row, int column] { get; }
        IRange this[int row, int column, int lastRow, int lastColumn] { get; }
    }

    public interface IRange
    {
        string Text { get; set; }
        object? Value2 { get; set; }
        double ColumnWidth { get; set; }
        double RowHeight { get; set; }
        ExcelVAlign VerticalAlignment { get; set; }
        bool WrapText { get; set; }
        IStyle CellStyle { get; }
        IRange[] Columns { get; }
        IRange[] Rows { get; }
        double Number { get; set; }
        void AutofitColumns();
        void AutofitRows();
        void BorderAround();
        void BorderInside();
        void Merge();
    }

    /// <summary>A range's look: alignment, fill colour and text rotation.</summary>
    public interface IStyle
    {
        ExcelHAlign HorizontalAlignment { get; set; }
        System.Drawing.Color Color { get; set; }
        int Rotation { get; set; }
    }

    /// <summary>The entry point: its Excel application makes and opens workbooks.</summary>
    public class ExcelEngine : IDisposable
    {
        public IApplication Excel { get; } = new Implementation.ApplicationImpl();
        /// <summary>
        /// The body is empty, so disposing the engine releases nothing in this stub. In XlsIO,
        /// disposing the engine releases its resources.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Syncfusion.XlsIO.Implementation
{
    internal class ApplicationImpl : IApplication, IWorkbooks
    {
        public IWorkbooks Workbooks => this;
        public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;
        private readonly List<IWorkbook> _workbooks = new();
        public IWorkbook this[int index] => _workbooks[index];

        public IWorkbook Create(int sheetCount)
        {
            var workbook = new WorkbookImpl(new XLWorkbook()) { Version = DefaultVersion };
            for (var i = 1; i <= sheetCount; i++)
                workbook.Worksheets.Create("Sheet" + i);
            _workbooks.Add(workbook);
            return workbook;
        }

        public IWorkbook Open(Stream stream)
        {
            var workbook = new WorkbookImpl(new XLWorkbook(stream)) { Version = DefaultVersion };
            _workbooks.Add(workbook);
            return workbook;
        }

        public IWorkbook Add() => Create(1);
    }

    public class WorkbookImpl : IWorkbook, IWorksheets
    {
        internal WorkbookImpl(XLWorkbook workbook) { Book = workbook; }
        internal XLWorkbook Book { get; }

        /// <summary>True once a cell has been written through this workbook.</summary>
        internal bool IsCellModified { get; set; }

        public IWorksheets Worksheets => this;
        /// <summary>
        /// Version is only stored in this stub and never affects saving. XlsIO uses the workbook's
        /// version to choose the saved file format.
        /// </summary>
        public ExcelVersion Version { get; set; }
        public IWorksheet this[int index] => new WorksheetImpl(this, Book.Worksheet(index + 1));
        public int Count => Book.Worksheets.Count;
        public IWorksheet Create(string name) => new WorksheetImpl(this, Book.Worksheets.Add(name));
        public IEnumerator GetEnumerator() => Book.Worksheets.Select(w => (IWorksheet)new WorksheetImpl(this, w)).GetEnumerator();

        public void SaveAs(string fileName) { Book.SaveAs(fileName); IsCellModified = false; }
        /// <summary>
        /// The save type is ignored here, and ClosedXML always writes an xlsx file. XlsIO saves in
        /// the type given, such as xls.
        /// </summary>
        public void SaveAs(string fileName, ExcelSaveType saveType) { Book.SaveAs(fileName); IsCellModified = false; }
        public void SaveAs(Stream stream) { Book.SaveAs(stream); IsCellModified = false; }
    }

    internal class WorksheetImpl : IWorksheet, IRanges
    {
        private readonly WorkbookImpl _workbook;
        internal WorksheetImpl(WorkbookImpl workbook, IXLWorksheet sheet) { _workbook = workbook; Sheet = sheet; }
        internal IXLWorksheet Sheet { get; }
        public string Name { get => Sheet.Name; set => Sheet.Name = value; }
        public IRanges Range => this;
        public IRange this[int row, int column] => new RangeImpl(_workbook, Sheet.Range(row, column, row, column));
        public IRange this[int row, int column, int lastRow, int lastColumn] => new RangeImpl(_workbook, Sheet.Range(row, column, lastRow, lastColumn));
        public IRange UsedRange => new RangeImpl(_workbook, Sheet.RangeUsed() ?? Sheet.Range(1, 1, 1, 1));
        public void SetColumnWidth(int column, double width) => Sheet.Column(column).Width = width;
    }

    internal class RangeImpl : IRange
    {
        private readonly WorkbookImpl _workbook;
        private readonly IXLRange _range;
        internal RangeImpl(WorkbookImpl workbook, IXLRange range) { _workbook = workbook; _range = range; }

        private IXLCell First => _range.FirstCell();

        public string Text
        {
            get => First.GetFormattedString();
            set { First.SetValue(value); _workbook.IsCellModified = true; }
        }

        public object? Value2
        {
            get => First.Value.IsBlank ? null : First.Value.ToString();
            set { First.Value = XLCellValue.FromObject(value); _workbook.IsCellModified = true; }
        }

        public double ColumnWidth
        {
            get => _range.FirstColumn().WorksheetColumn().Width;
            set { foreach (var c in _range.Columns()) c.WorksheetColumn().Width = value; }
        }

        public double RowHeight
        {
            get => _range.FirstRow().WorksheetRow().Height;
            set { foreach (var r in _range.Rows()) r.WorksheetRow().Height = value; }
        }

        public ExcelVAlign VerticalAlignment
        {
            get => _range.Style.Alignment.Vertical switch
            {
                XLAlignmentVerticalValues.Top => ExcelVAlign.VAlignTop,
                XLAlignmentVerticalValues.Center => ExcelVAlign.VAlignCenter,
                XLAlignmentVerticalValues.Justify => ExcelVAlign.VAlignJustify,
                XLAlignmentVerticalValues.Distributed => ExcelVAlign.VAlignDistributed,
                _ => ExcelVAlign.VAlignBottom
            };
            set => _range.Style.Alignment.Vertical = value switch
            {
                ExcelVAlign.VAlignTop => XLAlignmentVerticalValues.Top,
                ExcelVAlign.VAlignCenter => XLAlignmentVerticalValues.Center,
                ExcelVAlign.VAlignJustify => XLAlignmentVerticalValues.Justify,
                ExcelVAlign.VAlignDistributed => XLAlignmentVerticalValues.Distributed,
                _ => XLAlignmentVerticalValues.Bottom
            };
        }

        public bool WrapText
        {
            get => _range.Style.Alignment.WrapText;
            set => _range.Style.Alignment.WrapText = value;
        }

        public IStyle CellStyle => new StyleImpl(_range);

        public IRange[] Columns => _range.Columns().Select(c => (IRange)new RangeImpl(_workbook, c.AsRange())).ToArray();
        public IRange[] Rows => _range.Rows().Select(r => (IRange)new RangeImpl(_workbook, r.AsRange())).ToArray();
        public void AutofitColumns() => _range.Worksheet.Columns(_range.FirstColumn().ColumnNumber(), _range.LastColumn().ColumnNumber()).AdjustToContents();
        public void AutofitRows() => _range.Worksheet.Rows(_range.FirstRow().RowNumber(), _range.LastRow().RowNumber()).AdjustToContents();
        public void BorderAround() => _range.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        public void BorderInside() => _range.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        public void Merge() => _range.Merge();

        public double Number
        {
            get => First.Value.IsNumber ? First.Value.GetNumber() : 0;
            set { First.Value = value; _workbook.IsCellModified = true; }
        }
    }

    internal class StyleImpl(IXLRange range) : IStyle
    {
        public ExcelHAlign HorizontalAlignment
        {
            get => range.Style.Alignment.Horizontal switch
            {
                XLAlignmentHorizontalValues.Left => ExcelHAlign.HAlignLeft,
                XLAlignmentHorizontalValues.Center => ExcelHAlign.HAlignCenter,
                XLAlignmentHorizontalValues.Right => ExcelHAlign.HAlignRight,
                XLAlignmentHorizontalValues.Justify => ExcelHAlign.HAlignJustify,
                _ => ExcelHAlign.HAlignGeneral
            };
            set => range.Style.Alignment.Horizontal = value switch
            {
                ExcelHAlign.HAlignLeft => XLAlignmentHorizontalValues.Left,
                ExcelHAlign.HAlignCenter => XLAlignmentHorizontalValues.Center,
                ExcelHAlign.HAlignRight => XLAlignmentHorizontalValues.Right,
                ExcelHAlign.HAlignJustify => XLAlignmentHorizontalValues.Justify,
                _ => XLAlignmentHorizontalValues.General
            };
        }

        public System.Drawing.Color Color
        {
            get => System.Drawing.Color.FromArgb(range.Style.Fill.BackgroundColor.Color.ToArgb());
            set => range.Style.Fill.BackgroundColor = XLColor.FromColor(value);
        }

        public int Rotation
        {
            get => range.Style.Alignment.TextRotation;
            set => range.Style.Alignment.TextRotation = value;
        }
    }
}

// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace Syncfusion.XlsIO.Parser.Biff_Records { internal static class NamespaceMarker { } }
