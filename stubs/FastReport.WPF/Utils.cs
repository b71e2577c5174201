// Stand-in for FastReport.Utils (FastReport .NET, paid and not served): the writer and reader of report objects, the drawing surface and cache, units and registered objects the program uses.
using System.Drawing;

namespace FastReport.Utils
{
    public enum SerializeTo { Report, Preview, SourcePages, Undo, Clipboard }

    public static class Units
    {
        public const float Millimeters = 3.78f;
        public const float Inches = 96;
    }

    /// <summary>Writes the properties of a report object as named strings.</summary>
    public class FRWriter
    {
        public Dictionary<string, string> Values { get; } = new();
        public object? DiffObject { get; set; }
        public SerializeTo SerializeTo { get; set; }
        public string ItemName { get; set; } = "";
        public void WriteStr(string name, string value) => Values[name] = value;
        public void WriteValue(string name, object? value) => Values[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "";
        public bool AreEqual(object? obj1, object? obj2) => Equals(obj1, obj2) || (obj1 is System.Collections.IEnumerable a && obj2 is System.Collections.IEnumerable b && a.Cast<object>().SequenceEqual(b.Cast<object>()));
    }

    public class XmlItem
    {
        public Dictionary<string, string> Properties { get; } = new();
        public string GetProp(string name) => Properties.TryGetValue(name, out var v) ? v : "";
    }

    /// <summary>Reads the properties that an FRWriter wrote.</summary>
    public class FRReader
    {
        public FRReader() { }
        public FRReader(FRWriter writer) { foreach (var (k, v) in writer.Values) Root.Properties[k] = v; }
        public XmlItem Root { get; } = new();
        public SerializeTo DeserializeFrom { get; set; }
        public string ItemName { get; set; } = "";
        public bool HasProperty(string name) => Root.Properties.ContainsKey(name);
        public string ReadStr(string name) => Root.GetProp(name);
    }

    public interface IGraphicsState { }

    /// <summary>The surface a report object draws on.</summary>
    public interface IGraphics : IDisposable
    {
        void DrawImage(Image image, float x, float y, float width, float height);
        void DrawImage(Image image, RectangleF rect);
        void DrawString(string text, Font font, Brush brush, RectangleF rect, StringFormat format);
        void DrawString(string text, Font font, Brush brush, float x, float y);
        void DrawLine(Pen pen, float x1, float y1, float x2, float y2);
        void DrawRectangle(Pen pen, float x, float y, float width, float height);
        void FillRectangle(Brush brush, float x, float y, float width, float height);
        SizeF MeasureString(string text, Font font, SizeF size);
        System.Drawing.Drawing2D.InterpolationMode InterpolationMode { get; set; }
        System.Drawing.Drawing2D.SmoothingMode SmoothingMode { get; set; }
        IGraphicsState Save();
        void Restore(IGraphicsState state);
        void SetClip(RectangleF rect);
        void ResetClip();
    }

    /// <summary>Fonts, brushes and formats shared while a report is drawn.</summary>
    public class GraphicCache : IDisposable
    {
        private readonly Dictionary<(string, float, FontStyle), Font> _fonts = new();
        private readonly Dictionary<Color, SolidBrush> _brushes = new();
        private readonly Dictionary<(StringAlignment, StringAlignment, StringFormatFlags), StringFormat> _formats = new();

        public Font GetFont(FontFamily family, float size, FontStyle style)
        {
            var key = (family.Name, size, style);
            return _fonts.TryGetValue(key, out var f) ? f : _fonts[key] = new Font(family, size, style);
        }

        public Brush GetBrush(Color color) => _brushes.TryGetValue(color, out var b) ? b : _brushes[color] = new SolidBrush(color);

        public StringFormat GetStringFormat(StringAlignment align, StringAlignment lineAlign, StringTrimming trimming, StringFormatFlags flags, float firstTab, float tabWidth)
        {
            var key = (align, lineAlign, flags);
            return _formats.TryGetValue(key, out var f) ? f : _formats[key] = new StringFormat(flags) { Alignment = align, LineAlignment = lineAlign, Trimming = trimming };
        }

        public void Dispose()
        {
            foreach (var f in _fonts.Values) f.Dispose();
            foreach (var b in _brushes.Values) b.Dispose();
            foreach (var f in _formats.Values) f.Dispose();
        }
    }

    public static class DrawUtils
    {
        public static float ScreenDpi => 96;
        public static Font DefaultReportFont => new("Arial", 10);
    }

    public class InlineImageCache { }

    /// <summary>Draws text in a rectangle with the given alignment; the stand-in draws it as one block with the string format.</summary>
    public class AdvancedTextRenderer
    {
        private readonly string _text;
        private readonly IGraphics _graphics;
        private readonly Font _font;
        private readonly Brush _brush;
        private readonly RectangleF _rect;
        private readonly StringFormat _format;

        public AdvancedTextRenderer(string text, IGraphics g, Font font, Brush brush, Pen? outlinePen, RectangleF rect, StringFormat format,
            HorzAlign horzAlign, VertAlign vertAlign, float lineHeight, int angle, float widthRatio, bool forceJustify, bool wysiwyg,
            bool htmlTags, bool pdfMode, float scale, float fontScale, InlineImageCache? cache, bool isPrinting)
        {
            _text = text; _graphics = g; _font = font; _brush = brush; _rect = rect; _format = format;
            _format.Alignment = horzAlign switch { HorzAlign.Center => StringAlignment.Center, HorzAlign.Right => StringAlignment.Far, _ => StringAlignment.Near };
            _format.LineAlignment = vertAlign switch { VertAlign.Center => StringAlignment.Center, VertAlign.Bottom => StringAlignment.Far, _ => StringAlignment.Near };
        }

        public void Draw() => _graphics.DrawString(_text, _font, _brush, _rect, _format);
    }

    public class ReportSettings
    {
        public bool ShowProgress { get; set; } = true;
    }

    public static class Config
    {
        public static ReportSettings ReportSettings { get; } = new();
    }

    public static class RegisteredObjects
    {
        public static List<(Type Type, string Category, string Text)> Objects { get; } = new();
        public static void Add(Type obj, string category, Bitmap image, string text, int flags, bool isRichTextObject) => Objects.Add((obj, category, text));
    }
}
