/*
 * Adds PDF support for the desktop. OpenPdf passes non-empty bytes to PdfiumDocument together with
 * Encode, the callback that turns rendered page pixels into JPEG or PNG bytes through SkiaSharp.
 * ImageToPdf uses Syncfusion to place one image on a single-page PDF.
 */
using SkiaSharp;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using System;
using System.IO;
using System.Linq;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_PdfRenderer : PdfRendererBase
{
    public override IPdfDocument? OpenPdf(byte[] pdf)
    {
        return (pdf != null && pdf.Length != 0) ? new PdfiumDocument(pdf, true, Encode) : null;
    }

    private static byte[] Encode(IntPtr pixels, int width, int height, int stride, bool hasAlpha, PdfImageFormat format, int quality)
    {
        // Pixels are read as 32-bit BGRA rows at the given stride. Alpha stays unpremultiplied
        // when present; otherwise the pixels are treated as opaque.
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, hasAlpha ? SKAlphaType.Unpremul : SKAlphaType.Opaque);
        using var pixmap = new SKPixmap(info, pixels, stride);
        using var data = pixmap.Encode(format == PdfImageFormat.Jpeg ? SKEncodedImageFormat.Jpeg : SKEncodedImageFormat.Png, quality)
                         ?? throw new InvalidOperationException("Could not encode the rendered PDF page.");
        return data.ToArray();
    }

    public override byte[]? ImageToPdf(byte[] image)
    {
        if (image is null || !image.Any())
            return null;

        using var stream = new MemoryStream(image);
        var bitmap = new PdfBitmap(stream);
        var document = new PdfDocument();
        var section = document.Sections.Add();
        // With zero margins and a page size equal to the bitmap's width and height, the image
        // fills the page exactly, so an 800 by 600 image gives an 800 by 600 page.
        section.PageSettings.Margins.All = 0;
        section.PageSettings.Width = bitmap.Width;
        section.PageSettings.Height = bitmap.Height;
        var page = section.Pages.Add();
        page.Graphics.DrawImage(bitmap, 0, 0, page.Size.Width, page.Size.Height);
        using var output = new MemoryStream();
        document.Save(output);
        // ToArray copies only the bytes up to the written length.
        return output.ToArray();
    }
}
