/*
 * Extension helpers that convert a MobileDocument's image data to PDF through the platform
 * renderer and test its file name for a PDF extension.
 */
using System;
using System.IO;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia;

public static class MobileDocumentExtensions
{
    public static void ConvertToPDF(this MobileDocument document)
    {
        document.Data = PlatformTools.PdfRenderer.ImageToPdf(document.Data);
        // For example, scan.jpg becomes scan.pdf.
        document.FileName = Path.ChangeExtension(document.FileName, "pdf");
    }

    public static bool IsPDF(this MobileDocument document)
        => document.FileName.ToUpper().EndsWith(".PDF");
}
