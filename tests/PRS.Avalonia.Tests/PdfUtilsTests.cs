using PRS.Avalonia.Modules;
using SkiaSharp;
using Syncfusion.Pdf;
using Xunit;

namespace PRS.Avalonia.Tests;

/// <summary>
/// Submit Docs renders each merged document by its file name's kind first, falling back to the others.
/// </summary>
public class PdfUtilsTests
{
    [Fact]
    public void AnImageNamedAsAPdfFallsBackToAPageTheImagesSize()
    {
        using var bitmap = new SKBitmap(40, 30);
        var png = bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray();
        var doc = Assert.IsType<PdfDocument>(PdfUtils.RenderToPDF("scan.pdf", new MemoryStream(png)));
        Assert.Equal(40, doc.Pages[0].Size.Width);
    }
}
