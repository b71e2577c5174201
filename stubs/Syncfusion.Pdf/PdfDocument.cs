// Stand-in for Syncfusion.Pdf's document model (PdfDocument, sections, pages): the members the
// program calls, each page written as a PDFsharp page.
using System.Drawing;
using PdfSharp.Drawing;
using Syncfusion.Pdf.Graphics;

namespace Syncfusion.Pdf;

/// <summary>
/// A PDF held as a PDFsharp document.
/// </summary>
public abstract class PdfDocumentBase
{
    internal readonly PdfSharp.Pdf.PdfDocument Document;

    protected PdfDocumentBase(PdfSharp.Pdf.PdfDocument document) => Document = document;

    public void Save(Stream stream) => Document.Save(stream, false);
}

public class PdfDocument : PdfDocumentBase
{
    public PdfDocument() : base(new PdfSharp.Pdf.PdfDocument()) => Sections = new PdfSectionCollection(this);

    public PdfSectionCollection Sections { get; }
}

public class PdfSectionCollection
{
    private readonly PdfDocument _document;

    internal PdfSectionCollection(PdfDocument document) => _document = document;

    public PdfSection Add() => new(_document);
}

/// <summary>
/// Pages added to a section take its page settings as they stand at that moment.
/// </summary>
public class PdfSection
{
    internal PdfSection(PdfDocument document) => Pages = new PdfSectionPageCollection(document, this);

    public PdfPageSettings PageSettings { get; } = new();

    public PdfSectionPageCollection Pages { get; }
}

/// <summary>
/// Sizes in points; A4 with 40 point margins until set.
/// </summary>
public class PdfPageSettings
{
    public PdfMargins Margins { get; } = new();
    public float Width { get; set; } = 595;
    public float Height { get; set; } = 842;
}

public class PdfSectionPageCollection
{
    private readonly PdfDocument _document;
    private readonly PdfSection _section;

    internal PdfSectionPageCollection(PdfDocument document, PdfSection section)
    {
        _document = document;
        _section = section;
    }

    public PdfPage Add()
    {
        var page = _document.Document.AddPage();
        page.Width = XUnit.FromPoint(_section.PageSettings.Width);
        page.Height = XUnit.FromPoint(_section.PageSettings.Height);
        return new PdfPage(page, _section.PageSettings.Margins.All);
    }
}

public class PdfPage
{
    private readonly PdfSharp.Pdf.PdfPage _page;

    internal PdfPage(PdfSharp.Pdf.PdfPage page, float margin)
    {
        _page = page;
        Graphics = new PdfGraphics(page, margin);
    }

    /// <summary>
    /// The whole page, margins included.
    /// </summary>
    public SizeF Size => new((float)_page.Width.Point, (float)_page.Height.Point);

    public PdfGraphics Graphics { get; }
}
