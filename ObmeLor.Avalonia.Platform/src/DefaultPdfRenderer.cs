/*
 * Fallback PDF renderer whose OpenPdf yields no document, so every PdfRendererBase operation on it
 * returns null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ObmeLor.Core;
using ObmeLor.Mobile;
using System.Runtime.Versioning;

namespace ObmeLor.Avalonia.Platform;

public class DefaultPdfRenderer : PdfRendererBase
{
    public override IPdfDocument? OpenPdf(byte[] pdf)
        => null;

}
