/*
 * Implements the PDF operations on top of one abstract OpenPdf: each public method opens a fresh
 * document from the raw bytes, queries or renders it, and disposes it before returning. A null
 * document from OpenPdf becomes a null result, not an exception. Each async variant runs its
 * synchronous method on the thread pool. PdfPixels pairs a native pixel buffer with the callback
 * that frees it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using ObmeLor.Core;
using ObmeLor.Mobile;

namespace ObmeLor.Avalonia.Platform;

public sealed class PdfPixels : IDisposable
{
    /// <summary>
    /// Frees the native buffer; Dispose clears it so it runs at most once.
    /// </summary>
    private Action? _release;

    public PdfPixels(nint data, int width, int height, int stride, PdfPixelFormat format, bool hasAlpha, Action release)
    {
        Data = data;
        Width = width;
        Height = height;
        Stride = stride;
        Format = format;
        HasAlpha = hasAlpha;
        _release = release;
    }

    public nint Data { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public PdfPixelFormat Format { get; }
    public bool HasAlpha { get; }

    public Bitmap ToBitmap()
    {
        // Any format other than Bgra8888 is treated as Rgba8888, and alpha is read as
        // unpremultiplied when present.
        var format = Format == PdfPixelFormat.Bgra8888 ? PixelFormats.Bgra8888 : PixelFormats.Rgba8888;
        var alpha = HasAlpha ? AlphaFormat.Unpremul : AlphaFormat.Opaque;
        // Fixed 96 DPI, so one pixel maps to one device-independent unit; Stride gives the bytes
        // per row.
        return new Bitmap(format, alpha, Data, new PixelSize(Width, Height), new Vector(96, 96), Stride);
    }

    public void Dispose()
    {
        // Exchange swaps in null atomically, so a repeated or concurrent Dispose gets null and
        // skips the release.
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

public abstract class PdfRendererBase : IPdfRenderer
{
    public abstract IPdfDocument? OpenPdf(byte[] pdf);

    public Logger Logger { get; set; }

    public Task<IPdfDocument?> OpenPdfAsync(byte[] pdf)
        => Task.Run(() => OpenPdf(pdf));

    public byte[]? PdfToImage(byte[] pdf, int page, int dpi)
    {
        // The document is disposed on return, and also when RenderPage throws.
        using var document = OpenPdf(pdf);
        return document?.RenderPage(page, dpi, PdfImageFormat.Png, 100);
    }

    public Task<byte[]?> PdfToImageAsync(byte[] pdf, int page, int dpi)
        => Task.Run(() => PdfToImage(pdf, page, dpi));

    public byte[]? PdfRegionToImage(byte[] pdf, int page, double left, double top, double width, double height, int pixelWidth)
    {
        // Empty or negative sizes return null before the PDF is opened.
        if (width <= 0 || height <= 0 || pixelWidth <= 0) return null;

        using var document = OpenPdf(pdf);
        return document?.RenderRegion(page, left, top, width, height, pixelWidth);
    }

    public Task<byte[]?> PdfRegionToImageAsync(byte[] pdf, int page, double left, double top, double width, double height, int pixelWidth)
        => Task.Run(() => PdfRegionToImage(pdf, page, left, top, width, height, pixelWidth));

    public virtual byte[][]? PdfToImages(byte[] pdf, int dpi)
    {
        using var document = OpenPdf(pdf);
        if (document is null) return null;
        // Renders pages 0 to PageCount-1 in order, so PageCount 3 gives pages 0, 1 and 2. ToArray
        // renders them all before the document is disposed.
        return Enumerable.Range(0, document.PageCount)
                         .Select(page => document.RenderPage(page, dpi, PdfImageFormat.Png, 100))
                         .ToArray();
    }

    public Task<byte[][]?> PdfToImagesAsync(byte[] pdf, int dpi)
        => Task.Run(() => PdfToImages(pdf, dpi));

    public (double,double)? PdfPageSize(byte[] pdf, int page)
    {
        using var document = OpenPdf(pdf);
        return document?.GetPageSize(page);
    }

    public Task<(double, double)?> PdfPageSizeAsync(byte[] pdf, int page)
        => Task.Run(() => PdfPageSize(pdf, page));
    
    public int? PdfPageCount(byte[] pdf)
    {
        using var document = OpenPdf(pdf);
        return document?.PageCount;
    }
    
    public Task<int?> PdfPageCountAsync(byte[] pdf)
        => Task.Run(() => PdfPageCount(pdf));

    /// <summary>
    /// Returns null unless a subclass overrides it.
    /// </summary>
    public virtual byte[]? ImageToPdf(byte[] image) => null;
    public Task<byte[]?> ImageToPdfAsync(byte[] image) => Task.Run(() => ImageToPdf(image));
}
