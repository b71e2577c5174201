using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObmeLor.Avalonia.Platform;

/// <summary>
/// Default <see cref="IPdfRenderer"/>: there is no rendering back-end, so no PDF is opened.
/// </summary>
public class DefaultPdfRenderer : PdfRendererBase
{
    /// <summary>
    /// Returning null means no PDF could be opened.
    /// </summary>
    public override IPdfDocument? OpenPdf(Byte[] pdf) => null;
}

/// <summary>
/// A PDF rendered on demand through PDFium. Pages are loaded and cached a few at a time, and a
/// rendered image is turned into encoded bytes through the supplied encoder.
///
/// Holds unmanaged memory, so it has a finalizer.
/// </summary>
public sealed class PdfiumDocument : IPdfDocument
{
    /// <summary>
    /// PDFium is not thread-safe, and calls are made through shared unmanaged state - so every
    /// FPDF_* call is serialised through one lock.
    /// </summary>
    private static readonly Object PdfiumLock = new();

    /// <summary>FPDF_InitLibrary runs once per process; FPDF_DestroyLibrary is never called.</summary>   
    private static Boolean _libraryInitialised;

    /// <summary>
    /// How many loaded pages are kept at once. Remembering a few of the most recently used avoids
    /// loading the same page again on every request.
    /// </summary>
    private const Int32 MaxLoadedPages = 3;

    /// <summary>
    /// The largest pixel size a rendered image is allowed to reach in either direction, whatever
    /// the caller asks for or a page declares.
    /// </summary>
    private const Double MaxRenderedPageSize = 10000d;

    /// <summary>
    /// When true, pages render onto a transparent background instead of white, and the pixels are
    /// marked as having alpha.
    /// </summary>
    private readonly Boolean _transparent;
    private readonly BgraEncoder _encode;
    /// <summary>
    /// Kept so that exactly the memory pressure added is removed when the document is disposed.
    /// </summary>
    private readonly Int64 _size;

    /// <summary>Unmanaged copy of the PDF data - PDFium reads it in place.</summary>
    private IntPtr _buffer;

    /// <summary>
    /// Zero once disposed; every method checks it before using PDFium.
    /// </summary>
    private IntPtr _document;

    public Int32 PageCount { get; }

    public PdfiumDocument(Byte[] pdf, Boolean transparent, BgraEncoder encode)
    {
        _transparent = transparent;
        _encode = encode;
        _size = pdf.Length;

        // Copied to unmanaged memory because PDFium reads the data for as long as the document is
        // open, and the managed array could move or be collected.
        _buffer = Marshal.AllocHGlobal(pdf.Length);
        Marshal.Copy(pdf, 0, _buffer, pdf.Length);

        lock (PdfiumLock)
        {
            if (!_libraryInitialised)
            {
                FPDF_InitLibrary();
                _libraryInitialised = true;
            }

            // A null password, so encrypted files fail and are reported as password protected.
            var document = FPDF_LoadMemDocument64(_buffer, (UIntPtr)pdf.Length, null);
            if (document == IntPtr.Zero)
            {
                // Read before the buffer is freed, while still holding the lock, so another PDFium
                // call cannot replace the error.
                var error = FPDF_GetLastError().Value;
                Marshal.FreeHGlobal(_buffer);

                // The finalizer would fall over on the zeroed handles - this object never got as
                // far as owning them.
                GC.SuppressFinalize(this);
                throw new InvalidOperationException($"Could not open the PDF: {Describe(error)}.");
            }

            _document = document;
            // Fixed when the document opens; page indexes are checked against it.
            PageCount = FPDF_GetPageCount(document);
        }

        // .NET cannot see the memory PDFium holds.
        GC.AddMemoryPressure(_size);
    }

    /// <summary>
    /// Finalizer only runs for an object that opened its document; a failed constructor suppresses
    /// it.
    /// </summary>
    ~PdfiumDocument() => Dispose(false);

    public void Dispose()
    {
        Dispose(true);
        // Nothing is left for the finalizer to release once disposed.
        GC.SuppressFinalize(this);
    }

    private void Dispose(Boolean disposing)
    {
        lock (PdfiumLock)
        {
            // A second Dispose, or one after the finalizer has run, returns here, so the handles
            // are never freed twice.
            if (_document == IntPtr.Zero) return;

            // Pages are closed before their document, since a page cannot outlive the document it
            // came from.
            foreach (var (_, page) in _pages)
                FPDF_ClosePage(page);
            _pages.Clear();

            FPDF_CloseDocument(_document);
            _document = IntPtr.Zero;
            Marshal.FreeHGlobal(_buffer);
            _buffer = IntPtr.Zero;
        }

        // Outside the early return, so memory pressure could be removed twice if Dispose runs
        // again after the document is gone.
        GC.RemoveMemoryPressure(_size);
    }

    // Loaded pages, most recently used last, oldest dropped first once over MaxLoadedPages.
    private readonly List<(Int32 Index, IntPtr Page)> _pages = new();

    public (Double Width, Double Height) GetPageSize(Int32 page)
    {
        lock (PdfiumLock)
        {
            var loaded = GetPage(page);
            // Sizes are in PDF points, at 72 points per inch.
            return (FPDF_GetPageWidthF(loaded), FPDF_GetPageHeightF(loaded));
        }
    }

    public Byte[] RenderPage(Int32 page, Int32 dpi, PdfImageFormat format = PdfImageFormat.Png, Int32 quality = 100)
    {
        // The pixels are encoded while they are still alive, then released.
        using var pixels = RenderPagePixels(page, dpi);
        return Encode(pixels, format, quality);
    }

    public Byte[] RenderRegion(Int32 page, Double left, Double top, Double width, Double height, Int32 pixelWidth)
    {
        using var pixels = RenderRegionPixels(page, left, top, width, height, pixelWidth);
        return Encode(pixels, PdfImageFormat.Png, 100);
    }

    /// <summary>
    /// Encodes a rendering through the supplied encoder.
    /// </summary>
    private Byte[] Encode(PdfPixels pixels, PdfImageFormat format, Int32 quality) =>
        _encode(pixels.Data, pixels.Width, pixels.Height, pixels.Stride, pixels.HasAlpha, format, quality);

    public PdfPixels RenderPagePixels(Int32 page, Int32 dpi)
    {
        var (width, height) = GetPageSize(page);
        // PDF units are points, 72 per inch: a 612 × 792 point page at 150 dpi is 1275 × 1650
        // pixels.
        var scale = dpi / 72.0;

        var pixelWidth = Pixels(width * scale);
        var pixelHeight = Pixels(height * scale);
        return Render(page, pixelWidth, pixelHeight, 0, 0, pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Left, top, width and height are fractions of the page size, 0 to 1, not points.
    /// </summary>
    public PdfPixels RenderRegionPixels(Int32 page, Double left, Double top, Double width, Double height,
        Int32 pixelWidth)
    {
        // Zero or negative sizes would give a zero or infinite scale below.
        if (width <= 0 || height <= 0 || pixelWidth <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "The region must have a positive size.");

        var (pageWidth, pageHeight) = GetPageSize(page);

        // Scale that makes the region's width fill `pixelWidth` pixels.
        var scale = pixelWidth / (width * pageWidth);

        // Positioning the page behind the pixel window's origin crops it to the region.
        var startX = -(Int32)Math.Round(left * pageWidth * scale);
        // For example, with left 0.5 on a 600 point page and a scale of 2, startX is -600, so the
        // page is drawn 600 pixels to the left of the bitmap.
        var startY = -(Int32)Math.Round(top * pageHeight * scale);

        // The full page is drawn at this scale and the bitmap keeps only the region; Pixels also
        // caps the size of the whole scaled page.
        return Render(page, Pixels(pixelWidth), Pixels(height * pageHeight * scale),
            startX, startY, Pixels(pageWidth * scale), Pixels(pageHeight * scale));
    }

    private static Int32 Pixels(Double value)
    {
        // Written as a negated <= so that NaN is also rejected.
        if (!(value <= MaxRenderedPageSize))
            throw new ArgumentOutOfRangeException(nameof(value), $"Rendered page size {value} is too large.");

        // Rounded and raised to at least 1, so a very small page still gets a one-pixel bitmap.
        return Math.Max(1, (Int32)Math.Round(value));
    }

    private PdfPixels Render(Int32 page, Int32 width, Int32 height, Int32 startX, Int32 startY, Int32 sizeX,
        Int32 sizeY)
    {
        // Four bytes per BGRA pixel with no row padding.
        var stride = width * 4;
        // Counted in nint so stride × height cannot overflow Int32; the 10000 pixel cap keeps it
        // near 400 MB at most.
        var pixels = Marshal.AllocHGlobal((nint)stride * height);
        try
        {
            lock (PdfiumLock)
            {
                var pageHandle = GetPage(page);

                // BGRA, matching PdfPixelFormat.Bgra8888.
                var bitmap = FPDFBitmap_CreateEx(width, height, FPDFBitmap_BGRA, pixels, stride);
                // A zero handle from PDFium is treated as running out of memory.
                if (bitmap == IntPtr.Zero)
                    throw new OutOfMemoryException($"Could not create a {width}x{height} bitmap to render the PDF into.");

                try
                {
                    // Filled transparent or white before the page is drawn over it.
                    FPDFBitmap_FillRect(bitmap, 0, 0, width, height, new CULong(_transparent ? 0u : 0xffffffffu));
                    // Rotation 0; the annotation flag draws annotations as well as page content.
                    FPDF_RenderPageBitmap(bitmap, pageHandle, startX, startY, sizeX, sizeY, 0, FPDF_ANNOT);
                }
                finally
                {
                    // Destroying the bitmap does not free the pixel memory, which the caller
                    // supplied and keeps.
                    FPDFBitmap_Destroy(bitmap);
                }
            }

            // Freed when the pixels are released.
            return new PdfPixels(pixels, width, height, stride, PdfPixelFormat.Bgra8888, _transparent,
                () => Marshal.FreeHGlobal(pixels));
        }
        catch
        {
            // Frees the pixel memory only on failure; on success the returned PdfPixels owns it.
            Marshal.FreeHGlobal(pixels);
            throw;
        }
    }

    /// <summary>
    /// Loads a page, keeping the last few loaded so repeated views of the same page do not
    /// reload it each time. Callers must hold <see cref="PdfiumLock"/>.
    /// </summary>
    private IntPtr GetPage(Int32 index)
    {
        // Checked on every use so a disposed document raises ObjectDisposedException, not a native
        // crash.
        if (_document == IntPtr.Zero) throw new ObjectDisposedException(nameof(PdfiumDocument));
        if (index < 0 || index >= PageCount)
            throw new ArgumentOutOfRangeException(nameof(index), "Invalid PDF page index.");

        var cached = _pages.FindIndex(p => p.Index == index);
        if (cached >= 0)
        {
            // Moved to the back - the most recently used entry is dropped last.
            var entry = _pages[cached];
            _pages.RemoveAt(cached);
            _pages.Add(entry);
            return entry.Page;
        }

        // Indexes start at 0, but the error message counts pages from 1.
        var page = FPDF_LoadPage(_document, index);
        if (page == IntPtr.Zero)
            throw new InvalidOperationException(
                $"Could not load page {index + 1} of the PDF: {Describe(FPDF_GetLastError().Value)}.");

        _pages.Add((index, page));
        // With a limit of 3, loading a fourth page closes whichever was used least recently.
        if (_pages.Count > MaxLoadedPages)
        {
            FPDF_ClosePage(_pages[0].Page);
            _pages.RemoveAt(0);
        }

        return page;
    }

    [DllImport(Pdfium, EntryPoint = "FPDF_GetLastError")]
    private static extern CULong FPDF_GetLastError();

    /// <summary>
    /// Known PDFium error codes turned into readable text; any other code is shown as a number.
    /// </summary>
    private static String Describe(UIntPtr error) => error.ToUInt64() switch
    {
        2 => "the file could not be read",
        3 => "it is not a PDF, or is corrupted",
        4 => "it is password protected",
        5 => "it uses an unsupported security scheme",
        6 => "the page could not be found or has invalid content",
        _ => $"PDFium error {error}",
    };
    
    /// <summary>
    /// Native library name, resolved by the runtime's usual library search.
    /// </summary>
    private const String Pdfium = "pdfium";
    private const Int32 FPDF_ANNOT = 1;
    private const Int32 FPDFBitmap_BGRA = 4;

    [DllImport(Pdfium, EntryPoint = "FPDF_InitLibrary")]
    private static extern void FPDF_InitLibrary();

    [DllImport(Pdfium, EntryPoint = "FPDF_LoadMemDocument64")]
    private static extern IntPtr FPDF_LoadMemDocument64(IntPtr dataBuf, UIntPtr size,
        [MarshalAs(UnmanagedType.LPStr)] String? password);

    [DllImport(Pdfium, EntryPoint = "FPDF_CloseDocument")]
    private static extern void FPDF_CloseDocument(IntPtr document);

    [DllImport(Pdfium, EntryPoint = "FPDF_GetPageCount")]
    private static extern Int32 FPDF_GetPageCount(IntPtr document);

    [DllImport(Pdfium, EntryPoint = "FPDF_LoadPage")]
    private static extern IntPtr FPDF_LoadPage(IntPtr document, Int32 pageIndex);

    [DllImport(Pdfium, EntryPoint = "FPDF_ClosePage")]
    private static extern void FPDF_ClosePage(IntPtr page);

    [DllImport(Pdfium, EntryPoint = "FPDF_GetPageWidthF")]
    private static extern Single FPDF_GetPageWidthF(IntPtr page);

    [DllImport(Pdfium, EntryPoint = "FPDF_GetPageHeightF")]
    private static extern Single FPDF_GetPageHeightF(IntPtr page);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_CreateEx")]
    private static extern IntPtr FPDFBitmap_CreateEx(Int32 width, Int32 height, Int32 format, IntPtr firstScan,
        Int32 stride);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_FillRect")]
    private static extern Int32 FPDFBitmap_FillRect(IntPtr bitmap, Int32 left, Int32 top, Int32 width, Int32 height,
        CULong color);

    [DllImport(Pdfium, EntryPoint = "FPDFBitmap_Destroy")]
    private static extern void FPDFBitmap_Destroy(IntPtr bitmap);

    [DllImport(Pdfium, EntryPoint = "FPDF_RenderPageBitmap")]
    private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, Int32 startX, Int32 startY,
        Int32 sizeX, Int32 sizeY, Int32 rotate, Int32 flags);
}
