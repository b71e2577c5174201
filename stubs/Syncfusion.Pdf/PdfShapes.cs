// Stand-in for Syncfusion.Pdf.Graphics: pens, true type fonts, shapes and the graphics transform,
// over PDFsharp's XGraphics.
using System.Drawing;
using PdfSharp.Drawing;

namespace Syncfusion.Pdf.Graphics;

public class PdfPen(Color color, float width)
{
    internal XPen Pen => new(XColor.FromArgb(color.A, color.R, color.G, color.B), width);
}

public class PdfTrueTypeFont(Font font) : PdfFont
{
    /// <summary>A font read from a TrueType file's bytes.</summary>
    public PdfTrueTypeFont(Stream stream, float size) : this(FromStream(stream, size)) { }

    private static Font FromStream(Stream stream, float size)
    {
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.ttf");
        using (var target = File.Create(file))
            stream.CopyTo(target);
        var fonts = new System.Drawing.Text.PrivateFontCollection();
        fonts.AddFontFile(file);
        return new Font(fonts.Families[0], size);
    }

    internal override XFont Font { get; } = new(font.FontFamily.Name, font.SizeInPoints,
        (font.Bold ? XFontStyleEx.Bold : 0) | (font.Italic ? XFontStyleEx.Italic : 0));
}

public partial class PdfGraphics
{
    private XMatrix _transform = XMatrix.Identity;
    private readonly Stack<XMatrix> _savedTransforms = new();

    /// <summary>A drawing surface with the current transform applied.</summary>
    private XGraphics Open()
    {
        var graphics = XGraphics.FromPdfPage(_page);
        graphics.MultiplyTransform(_transform);
        return graphics;
    }

    private XBrush Brush(PdfBrush brush) => new XSolidBrush(XColor.FromArgb((int)(_alpha * 255), brush.Color.R, brush.Color.G, brush.Color.B));

    public void TranslateTransform(float x, float y) => _transform.TranslatePrepend(x, y);

    public void RotateTransform(float angle) => _transform.RotatePrepend(angle);

    public void ScaleTransform(float x, float y) => _transform.ScalePrepend(x, y);

    public void DrawLine(PdfPen pen, PointF from, PointF to)
    {
        using var graphics = Open();
        graphics.DrawLine(pen.Pen, from.X + _margin, from.Y + _margin, to.X + _margin, to.Y + _margin);
    }

    public void DrawEllipse(PdfBrush brush, float x, float y, float width, float height)
    {
        using var graphics = Open();
        graphics.DrawEllipse(Brush(brush), x + _margin, y + _margin, width, height);
    }

    public void DrawPolygon(PdfBrush brush, PointF[] points)
    {
        using var graphics = Open();
        graphics.DrawPolygon(Brush(brush), points.Select(p => new XPoint(p.X + _margin, p.Y + _margin)).ToArray(), XFillMode.Winding);
    }

    public void DrawString(string text, PdfFont font, PdfBrush brush, PointF point) => DrawString(text, font, brush, point, new PdfStringFormat());

    /// <summary>The text is aligned about the point.</summary>
    public void DrawString(string text, PdfFont font, PdfBrush brush, PointF point, PdfStringFormat format)
    {
        var height = font.Height * text.Split('\n').Length;
        var x = format.Alignment switch { PdfTextAlignment.Center => point.X - 5000, PdfTextAlignment.Right => point.X - 10000, _ => point.X };
        var y = format.LineAlignment switch { PdfVerticalAlignment.Middle => point.Y - height / 2, PdfVerticalAlignment.Bottom => point.Y - height + (format.EnableBaseline ? font.Height : 0), _ => point.Y };
        DrawString(text, font, brush, new RectangleF(x, y, 10000, height), format);
    }
}
