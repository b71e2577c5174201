// Stand-in for Syncfusion.Pdf.Graphics: images and drawing on a page, over PDFsharp's XImage
// and XGraphics.
using PdfSharp.Drawing;

namespace Syncfusion.Pdf.Graphics;

public class PdfMargins
{
    public float All { get; set; } = 40;
}

public abstract class PdfImage
{
    internal readonly XImage Image;

    protected PdfImage(XImage image) => Image = image;

    /// <summary>
    /// Size in pixels.
    /// </summary>
    public int Width => Image.PixelWidth;
    public int Height => Image.PixelHeight;
}

/// <summary>
/// A JPEG, PNG or BMP image read from a stream.
/// </summary>
public class PdfBitmap : PdfImage
{
    public PdfBitmap(Stream stream) : base(XImage.FromStream(stream))
    {
    }

    public PdfBitmap(System.Drawing.Image image) : base(XImage.FromStream(ToPng(image)))
    {
    }

    private static MemoryStream ToPng(System.Drawing.Image image)
    {
        var png = new MemoryStream();
        image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        png.Position = 0;
        return png;
    }
}

public enum PdfFontFamily { Helvetica, Courier, TimesRoman, Symbol, ZapfDingbats }

[Flags]
public enum PdfFontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

public abstract class PdfFont
{
    internal abstract XFont Font { get; }
    public float Size { get; protected init; }
    public PdfFontStyle Style { get; protected init; }

    /// <summary>The line height in points.</summary>
    public float Height => (float)Font.GetHeight();
}

/// <summary>One of the PDF standard fonts, found by its family name.</summary>
public class PdfStandardFont : PdfFont
{
    private readonly PdfFontFamily _family;

    public PdfStandardFont(PdfFontFamily family, float size, PdfFontStyle style = PdfFontStyle.Regular)
    {
        _family = family;
        Size = size;
        Style = style;
    }

    internal override XFont Font => new(_family switch
    {
        PdfFontFamily.Courier => "Courier New",
        PdfFontFamily.TimesRoman => "Times New Roman",
        PdfFontFamily.Symbol => "Symbol",
        _ => "Arial"
    }, Size, (Style.HasFlag(PdfFontStyle.Bold) ? XFontStyleEx.Bold : 0) | (Style.HasFlag(PdfFontStyle.Italic) ? XFontStyleEx.Italic : 0));
}

public class PdfBrush
{
    internal readonly System.Drawing.Color Color;
    public PdfBrush(System.Drawing.Color color) => Color = color;
}

public class PdfSolidBrush : PdfBrush
{
    public PdfSolidBrush(System.Drawing.Color color) : base(color) { }
}

public static class PdfBrushes
{
    public static PdfBrush Black => new PdfSolidBrush(System.Drawing.Color.Black);
    public static PdfBrush Red => new PdfSolidBrush(System.Drawing.Color.Red);
}

public enum PdfTextAlignment { Left, Center, Right, Justify }
public enum PdfVerticalAlignment { Top, Middle, Bottom }

public class PdfStringFormat
{
    public PdfTextAlignment Alignment { get; set; }
    public PdfVerticalAlignment LineAlignment { get; set; }
    public bool EnableBaseline { get; set; }
}

public enum PdfLayoutType { Paginate, OnePage }
public enum PdfLayoutBreakType { FitPage, FitElement, FitColumnsToPage }

public class PdfLayoutFormat
{
    public PdfLayoutType Layout { get; set; }
    public PdfLayoutBreakType Break { get; set; }
}

/// <summary>
/// Text laid out in lines that fit the width; with Paginate the lines that do not fit go on new
/// pages of the same section.
/// </summary>
public class PdfTextElement
{
    private readonly string _text;
    private readonly PdfFont _font;

    public PdfTextElement(string text, PdfFont font)
    {
        _text = text;
        _font = font;
    }

    public void Draw(PdfPage page, System.Drawing.RectangleF bounds, PdfLayoutFormat format)
    {
        var font = _font.Font;
        var lineHeight = _font.Height;
        var lines = new List<string>();
        using (var measure = XGraphics.FromPdfPage(page.Page))
        {
            foreach (var paragraph in _text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = "";
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure.MeasureString(candidate, font).Width > bounds.Width)
                    {
                        lines.Add(line);
                        line = word;
                    }
                    else
                        line = candidate;
                }
                lines.Add(line);
            }
        }

        var perPage = Math.Max(1, (int)(bounds.Height / lineHeight));
        var current = page;
        for (var i = 0; i < lines.Count; i += perPage)
        {
            if (i > 0)
            {
                if (format.Layout != PdfLayoutType.Paginate || page.Owner == null) break;
                current = page.Owner.Add();
            }
            current.Graphics.DrawLines(lines.Skip(i).Take(perPage), _font, bounds.X, bounds.Y, lineHeight);
        }
    }
}

/// <summary>
/// Draws inside the page's margins: (0, 0) is the top left corner of the area within them.
/// </summary>
public partial class PdfGraphics
{
    private readonly PdfSharp.Pdf.PdfPage _page;
    private readonly float _margin;

    internal PdfGraphics(PdfSharp.Pdf.PdfPage page, float margin)
    {
        _page = page;
        _margin = margin;
    }

    private readonly Stack<double> _saved = new();
    private double _alpha = 1;

    public void DrawImage(PdfImage image, float x, float y, float width, float height)
    {
        using var graphics = Open();
        graphics.DrawImage(image.Image, x + _margin, y + _margin, width, height);
    }

    /// <summary>
    /// At the image's own size in points.
    /// </summary>
    public void DrawImage(PdfImage image, float x, float y)
        => DrawImage(image, x, y, (float)image.Image.PointWidth, (float)image.Image.PointHeight);

    public void DrawImage(PdfImage image, System.Drawing.RectangleF rect) => DrawImage(image, rect.X, rect.Y, rect.Width, rect.Height);

    public void Save()
    {
        _saved.Push(_alpha);
        _savedTransforms.Push(_transform);
    }

    public void Restore()
    {
        _alpha = _saved.Count > 0 ? _saved.Pop() : 1;
        _transform = _savedTransforms.Count > 0 ? _savedTransforms.Pop() : XMatrix.Identity;
    }

    /// <summary>
    /// The opacity, 0 to 1, of what is drawn after this.
    /// </summary>
    public void SetTransparency(float alpha) => _alpha = alpha;

    /// <summary>
    /// Draws each line of the text in the rectangle, the block aligned as the format says.
    /// </summary>
    public void DrawString(string text, PdfFont font, PdfBrush brush, System.Drawing.RectangleF rect, PdfStringFormat format)
    {
        var lines = text.Split('\n');
        var lineHeight = font.Height;
        var blockHeight = lines.Length * lineHeight;
        var top = format.LineAlignment switch
        {
            PdfVerticalAlignment.Middle => rect.Y + (rect.Height - blockHeight) / 2,
            PdfVerticalAlignment.Bottom => rect.Bottom - blockHeight,
            _ => rect.Y
        };
        using var graphics = Open();
        var color = XColor.FromArgb((int)(_alpha * 255), brush.Color.R, brush.Color.G, brush.Color.B);
        var alignment = new XStringFormat
        {
            Alignment = format.Alignment switch { PdfTextAlignment.Center => XStringAlignment.Center, PdfTextAlignment.Right => XStringAlignment.Far, _ => XStringAlignment.Near },
            // A baseline format puts each line's baseline at its top.
            LineAlignment = format.EnableBaseline ? XLineAlignment.BaseLine : XLineAlignment.Near
        };
        for (var i = 0; i < lines.Length; i++)
            graphics.DrawString(lines[i], font.Font, new XSolidBrush(color),
                new XRect(rect.X + _margin, top + i * lineHeight + _margin, rect.Width, lineHeight), alignment);
    }

    internal void DrawLines(IEnumerable<string> lines, PdfFont font, float x, float y, float lineHeight)
    {
        using var graphics = Open();
        var brush = new XSolidBrush(XColor.FromArgb((int)(_alpha * 255), 0, 0, 0));
        foreach (var line in lines)
        {
            graphics.DrawString(line, font.Font, brush, new XPoint(x + _margin, y + _margin), XStringFormats.TopLeft);
            y += lineHeight;
        }
    }
}
