using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public interface IPdfRenderer : ILoggable
{
    /// <summary>
    /// Open a PDF document so that its pages can be rendered without re-parsing the
    /// file on every call. This is the preferred path when more than one page (or
    /// region) of the same PDF is needed: the document is parsed once and held
    /// inside the returned handle, which is then disposed once via
    /// <see cref="IPdfDocument.Dispose"/>.
    ///
    /// The returned handle borrows the platform's native memory (Windows) or the
    /// platform's PdfRenderer instance (iOS), so the DISPOSE MUST BE DONE ON THE
    /// UI THREAD. Failing to do this on iOS in particular will surface as a
    /// CrossThreadCallback assertion inside CGPDFDocumentRelease.
    /// </summary>
    IPdfDocument OpenPdf(byte[] pdf);
    /// <summary>
    /// Async form of OpenPdf; the returned handle must still be disposed on the UI thread.
    /// </summary>
    Task<IPdfDocument> OpenPdfAsync(byte[] pdf);

    /// <summary>
    /// The byte-array overloads take the whole PDF on every call; when several pages are needed,
    /// OpenPdf parses it only once.
    /// </summary>
    byte[] PdfToImage(byte[] pdf, int page, int dpi);
    Task<byte[]> PdfToImageAsync(byte[] pdf, int page, int dpi);

    /// <summary>
    /// Renders a region of a pdf page to a png
    /// </summary>
    /// <param name="left">Region coordinate - top left corner, in pdf points</param>
    /// <param name="top">Region coordinate - top left corner, in pdf points</param>
    /// <param name="width">Region size - width, in pdf points</param>
    /// <param name="height">Region size - height, in pdf points</param>
    /// <param name="pixelWidth">Output width, in pixels - determines final resolution</param>
    byte[] PdfRegionToImage(byte[] pdf, int page, double left, double top, double width, double height, int pixelWidth);
    
    Task<byte[]> PdfRegionToImageAsync(byte[] pdf, int page, double left, double top, double width, double height, int pixelWidth);

    /// <summary>
    /// Renders every page at the same dpi, giving one encoded image per page.
    /// </summary>
    byte[][] PdfToImages(byte[] pdf, int dpi);
    Task<byte[][]> PdfToImagesAsync(byte[] pdf, int dpi);

    (double, double)? PdfPageSize(byte[] pdf, int page);
    Task<(double, double)?> PdfPageSizeAsync(byte[] pdf, int page);

    /// <summary>
    /// A null result means the count could not be read.
    /// </summary>
    int? PdfPageCount(byte[] pdf);
    Task<int?> PdfPageCountAsync(byte[] pdf);

    byte[] ImageToPdf(byte[] image);
    Task<byte[]> ImageToPdfAsync(byte[] image);
}
