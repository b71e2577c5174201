// Stand-in for FastReport (FastReport .NET, paid and not served): a report engine, so a plain stand-in holding the report model (pages, bands, objects, data) the program builds; Prepare and Export lay out and write no pages.
using System.Collections;
using System.Data;
using System.Drawing;
using System.IO;
using FastReport.Utils;
using FastReport.Data;
using FastReport.Export;

namespace FastReport
{
    public enum HorzAlign { Left, Center, Right, Justify }
    public enum VertAlign { Top, Center, Bottom }

    [Flags]
    public enum BorderLines { None = 0, Left = 1, Right = 2, Top = 4, Bottom = 8, All = 15 }

    public class Border
    {
        public BorderLines Lines { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float Width { get; set; } = 1;

        /// <summary>Draws the lines of the border around a rectangle given in report units.</summary>
        public void Draw(FRPaintEventArgs e, RectangleF rect)
        {
            if (Lines == BorderLines.None) return;
            using var pen = new Pen(Color, Width * e.ScaleX);
            float l = rect.Left * e.ScaleX, t = rect.Top * e.ScaleY, r = rect.Right * e.ScaleX, b = rect.Bottom * e.ScaleY;
            if (Lines.HasFlag(BorderLines.Left)) e.Graphics.DrawLine(pen, l, t, l, b);
            if (Lines.HasFlag(BorderLines.Right)) e.Graphics.DrawLine(pen, r, t, r, b);
            if (Lines.HasFlag(BorderLines.Top)) e.Graphics.DrawLine(pen, l, t, r, t);
            if (Lines.HasFlag(BorderLines.Bottom)) e.Graphics.DrawLine(pen, l, b, r, b);
        }
    }

    public abstract class FillBase
    {
        public abstract Brush CreateBrush(RectangleF rect, float scaleX, float scaleY);
        public virtual void Serialize(FRWriter writer, string prefix, FillBase diff) { }
        public virtual void Deserialize(FRReader reader, string prefix) { }
    }

    public class SolidFill : FillBase
    {
        public SolidFill() { }
        public SolidFill(Color color) { Color = color; }
        public Color Color { get; set; } = Color.Transparent;
        public override Brush CreateBrush(RectangleF rect, float scaleX, float scaleY) => new SolidBrush(Color);
        public override void Serialize(FRWriter writer, string prefix, FillBase diff)
        {
            if (diff is not SolidFill d || d.Color != Color) writer.WriteStr(prefix + ".Color", ColorTranslator.ToHtml(Color));
        }
        public override void Deserialize(FRReader reader, string prefix)
        {
            if (reader.HasProperty(prefix + ".Color")) Color = ColorTranslator.FromHtml(reader.ReadStr(prefix + ".Color"));
        }
    }

    public class ObjectCollection : List<Base> { }

    [Flags]
    public enum Flags { HasSmartTag = 1 }

    /// <summary>An object of the report: it has a name, a parent, children and is written to and read from the report file.</summary>
    public abstract class Base
    {
        public string Name { get; set; } = "";
        public Base? Parent { get; set; }
        public ObjectCollection ChildObjects { get; } = new();
        public Report? Report => this as Report ?? Parent?.Report;
        public ReportPage? Page => this as ReportPage ?? Parent?.Page;
        /// <summary>True while the object is shown in a designer; the stand-in's designer shows no objects.</summary>
        public bool IsDesigning => false;
        public Flags Flags { get; private set; }

        public void SetFlags(Flags flags, bool value) => Flags = value ? Flags | flags : Flags & ~flags;

        public virtual void AddChild(Base child) { child.Parent = this; ChildObjects.Add(child); }
        public virtual void Assign(Base source) { Name = source.Name; }
        public virtual void Serialize(FRWriter writer) { if (!string.IsNullOrEmpty(Name)) writer.WriteStr("Name", Name); }
        public virtual void Deserialize(FRReader reader) { if (reader.HasProperty("Name")) Name = reader.ReadStr("Name"); }
    }

    public abstract class ComponentBase : Base
    {
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public bool Visible { get; set; } = true;
        public float AbsLeft => Left + (Parent as ComponentBase)?.AbsLeft ?? Left;
        public float AbsTop => Top + (Parent as ComponentBase)?.AbsTop ?? Top;
        public RectangleF Bounds { get => new(Left, Top, Width, Height); set { Left = value.Left; Top = value.Top; Width = value.Width; Height = value.Height; } }

        public override void Assign(Base source)
        {
            base.Assign(source);
            if (source is ComponentBase c) { Bounds = c.Bounds; Visible = c.Visible; }
        }
    }

    public class ReportComponentBase : ComponentBase
    {
        public FillBase Fill { get; set; } = new SolidFill();
        public Border Border { get; set; } = new();
        public bool CanGrow { get; set; }
        public bool CanShrink { get; set; }
        public bool IsPrinting { get; set; }
        public string Style { get; set; } = "";

        public virtual void GetData() { }
        public virtual float CalcHeight() => Height;
        public virtual SizeF GetPreferredSize() => new(Width, Height);
        public virtual Design.SmartTagBase? GetSmartTag() => null;
        public virtual void Draw(FRPaintEventArgs e) { }
        public void DrawMarkers(FRPaintEventArgs e) { }

        public override void Assign(Base source)
        {
            base.Assign(source);
            // This stub shares the source's Fill and Border objects, where FastReport gives the
            // copy clones, so changing one here changes both.
            if (source is ReportComponentBase c) { Fill = c.Fill; Border = c.Border; CanGrow = c.CanGrow; CanShrink = c.CanShrink; }
        }
    }

    public class TextObject : ReportComponentBase
    {
        public string Text { get; set; } = "";
        public Font Font { get; set; } = new("Arial", 10);
        public HorzAlign HorzAlign { get; set; }
        public VertAlign VertAlign { get; set; }
        public Color TextColor { get; set; } = Color.Black;
        public bool WordWrap { get; set; } = true;
    }

    public class PictureObject : ReportComponentBase
    {
        public string DataColumn { get; set; } = "";
        public Image? Image { get; set; }
    }

    public class BandBase : ReportComponentBase { }

    public class DataBand : BandBase
    {
        public bool PrintIfDatasourceEmpty { get; set; }
        public bool StartNewPage { get; set; }
        public DataSourceBase? DataSource { get; set; }
    }

    public class ReportPage : ComponentBase
    {
        public bool Landscape { get; set; }
        public bool IsImperialUnitsUsed => !System.Globalization.RegionInfo.CurrentRegion.IsMetric;
        public float PaperWidth { get; set; } = 210;
        public float PaperHeight { get; set; } = 297;
        public float LeftMargin { get; set; } = 10;
        public float TopMargin { get; set; } = 10;
        public float RightMargin { get; set; } = 10;
        public float BottomMargin { get; set; } = 10;
    }

    public class PageCollection : List<ReportPage> { }

    public class ReportDictionary
    {
        public List<Relation> Relations { get; } = new();
        public List<DataSourceBase> DataSources { get; } = new();
    }

    /// <summary>The report: its pages, data and the text of its .frx file.</summary>
    public class Report : Base, IDisposable
    {
        private string _frx = "";

        public PageCollection Pages { get; } = new();
        public ReportDictionary Dictionary { get; } = new();
        public string FileName { get; set; } = "";
        public bool IsPrepared { get; private set; }
        public bool SmoothGraphics { get; set; }
        public Preview.WpfPreviewControl? WpfPreview { get; set; }
        public event EventHandler<LogEventArgs>? Log;

        public void RegisterData(DataTable table, string name) => Dictionary.DataSources.Add(new TableDataSource { Name = name, Table = table });
        public void RegisterData(IEnumerable data, string name) => Dictionary.DataSources.Add(new BusinessObjectDataSource { Name = name, Data = data });
        public void RegisterData(DataSet data) { foreach (DataTable t in data.Tables) RegisterData(t, t.TableName); }
        public DataSourceBase? GetDataSource(string alias) => Dictionary.DataSources.FirstOrDefault(d => d.Name == alias || d.Alias == alias);
        /// <summary>
        /// Always null here; FastReport returns the value of the named column in the current row.
        /// </summary>
        public object? GetColumnValueNullable(string complexName) => null;

        /// <summary>
        /// Only keeps the text; FastReport parses it into pages and objects, so Pages and
        /// Dictionary stay as they were.
        /// </summary>
        public void LoadFromString(string frx) { _frx = frx; IsPrepared = false; }
        /// <summary>
        /// Gives back the text last loaded, not the current model as FastReport writes it, so
        /// objects added since are not saved.
        /// </summary>
        public string SaveToString() => _frx;
        public void Load(string fileName) { LoadFromString(File.ReadAllText(fileName)); FileName = fileName; }
        public void Save(string fileName) { File.WriteAllText(fileName, _frx); FileName = fileName; }
        public void Save(Stream stream) { using var w = new StreamWriter(stream, leaveOpen: true); w.Write(_frx); }

        /// <summary>The stand-in lays out no pages: it only marks the report as prepared.</summary>
        public bool Prepare() { IsPrepared = true; return true; }
        /// <summary>
        /// append is ignored; in FastReport it adds the new pages to those already prepared.
        /// </summary>
        public bool Prepare(bool append) => Prepare();
        public void Export(ExportBase export, Stream stream) => export.Export(this, stream);
        public void Export(ExportBase export, string fileName) { using var s = File.Create(fileName); Export(export, s); }
        /// <summary>
        /// FastReport shows a preview window here and prints in PrintPrepared; this stub does
        /// neither.
        /// </summary>
        public void ShowPrepared() { }
        public void PrintPrepared() { }
        public void Dispose() { }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message, bool isError) { Message = message; IsError = isError; }
        public string Message { get; }
        public bool IsError { get; }
    }

    public class FRPaintEventArgs
    {
        public FRPaintEventArgs(IGraphics graphics, float scaleX, float scaleY, GraphicCache cache) { Graphics = graphics; ScaleX = scaleX; ScaleY = scaleY; Cache = cache; }
        public IGraphics Graphics { get; }
        public float ScaleX { get; }
        public float ScaleY { get; }
        public GraphicCache Cache { get; }
    }
}

namespace FastReport.Data
{
    public enum ColumnBindableControl { Text, RichText, Picture, CheckBox, Custom }

    /// <summary>A column of a data source; a data source is itself a column holding columns.</summary>
    public class Column : Base
    {
        public string Alias { get; set; } = "";
        public bool Enabled { get; set; } = true;
        public Type? DataType { get; set; }
        public ColumnBindableControl BindableControl { get; set; }
        public string CustomBindableControl { get; set; } = "";
        public ColumnCollection Columns { get; } = new();
    }

    public class ColumnCollection : List<Column> { }

    public abstract class DataSourceBase : Column { }

    public class TableDataSource : DataSourceBase { public DataTable? Table { get; set; } }
    public class BusinessObjectDataSource : DataSourceBase { public IEnumerable? Data { get; set; } }

    public class Relation : Base
    {
        public bool Enabled { get; set; } = true;
        public DataSourceBase? ParentDataSource { get; set; }
        public DataSourceBase? ChildDataSource { get; set; }
        public string[] ParentColumns { get; set; } = Array.Empty<string>();
        public string[] ChildColumns { get; set; } = Array.Empty<string>();
    }
}

namespace FastReport.Export
{
    /// <summary>Writes a prepared report to a stream; the stand-in's reports have no pages, so nothing is written.</summary>
    public abstract class ExportBase
    {
        public virtual void Export(Report report, Stream stream) { }
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : FastReport.Export.ExportBase
    {
        public bool Compressed { get; set; } = true;
        public bool JpegCompression { get; set; }
        public int JpegQuality { get; set; } = 90;
    }
}
namespace FastReport.Export.Html { public class HTMLExport : FastReport.Export.ExportBase { } }
namespace FastReport.Export.RichText { public class RTFExport : FastReport.Export.ExportBase { } }
namespace FastReport.Export.BIFF8 { public class Excel2003Document : FastReport.Export.ExportBase { } }
namespace FastReport.Export.Text { public class TextExport : FastReport.Export.ExportBase { } }
namespace FastReport.Export.Image { public class ImageExport : FastReport.Export.ExportBase { } }
// A namespace a caller imports without using a type from it: it holds one internal marker so it exists.
namespace FastReport.Export.Email { internal static class NamespaceMarker { } }

namespace FastReport.Design
{
    public abstract class SmartTagBase
    {
        protected SmartTagBase(ComponentBase obj) { Obj = obj; }
        public ComponentBase Obj { get; }
        protected virtual void ItemClicked() { }
    }

    public class DataColumnSmartTag : SmartTagBase
    {
        public DataColumnSmartTag(ComponentBase obj) : base(obj) { }
        public string DataColumn { get; set; } = "";
    }
}
