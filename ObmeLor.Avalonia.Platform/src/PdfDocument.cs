/*
 * Describes an opened PDF handle that renders whole pages at a DPI or page regions at a pixel
 * width, either as raw pixels or as encoded image bytes.
 */
namespace ObmeLor.Avalonia.Platform;

/// <summary>
/// Pixel layout for shape (barcode / QR) extraction. BGRA8888 = Skia N32Premul.
/// </summary>
public enum PdfPixelFormat
{
    Bgra8888,
    Rgba8888
}

public enum PdfImageFormat
{
    Png,
    Jpeg
}

/// <summary>
/// Turns a raw pixel buffer into encoded image bytes; stride is the byte length of one pixel row.
/// </summary>
public delegate byte[] BgraEncoder(IntPtr pixels, int width, int height, int stride,
    bool hasAlpha, PdfImageFormat format, int quality);
    
public interface IPdfDocument : IDisposable
{
    int PageCount { get; }

    (double Width, double Height) GetPageSize(int page);
    PdfPixels RenderPagePixels(int page, int dpi);

    PdfPixels RenderRegionPixels(int page, double left, double top, double width, double height, int pixelWidth);

    byte[] RenderPage(int page, int dpi, PdfImageFormat format = PdfImageFormat.Png, int quality = 100);
    byte[] RenderRegion(int page, double left, double top, double width, double height, int pixelWidth);
}
