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
}

/// <summary>
/// Draws inside the page's margins: (0, 0) is the top left corner of the area within them.
/// </summary>
public class PdfGraphics
{
    private readonly PdfSharp.Pdf.PdfPage _page;
    private readonly float _margin;

    internal PdfGraphics(PdfSharp.Pdf.PdfPage page, float margin)
    {
        _page = page;
        _margin = margin;
    }

    public void DrawImage(PdfImage image, float x, float y, float width, float height)
    {
        using var graphics = XGraphics.FromPdfPage(_page);
        graphics.DrawImage(image.Image, x + _margin, y + _margin, width, height);
    }
}
