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

    /// <summary>
    /// Closes the document; with completely set, its content is released too.
    /// </summary>
    public void Close(bool completely = false)
    {
        if (completely)
            Document.Dispose();
    }
}

public class PdfDocument : PdfDocumentBase
{
    public PdfDocument() : base(new PdfSharp.Pdf.PdfDocument())
    {
        Sections = new PdfSectionCollection(this);
        _defaultPages = new Lazy<PdfSectionPageCollection>(() => Sections.Add().Pages);
    }

    private readonly Lazy<PdfSectionPageCollection> _defaultPages;

    public PdfSectionCollection Sections { get; }

    /// <summary>The settings each new section starts from.</summary>
    public PdfPageSettings PageSettings { get; } = new();

    /// <summary>The pages of the document's first section, made when first asked for.</summary>
    public PdfSectionPageCollection Pages => _defaultPages.Value;

    /// <summary>
    /// Appends the pages startIndex to endIndex (both counted from 0) of another document; PDFsharp
    /// takes pages only from a document opened for import, so the source is reopened that way.
    /// </summary>
    public void ImportPage(PdfDocumentBase source, int index) => ImportPageRange(source, index, index);

    public void ImportPageRange(PdfDocumentBase source, int startIndex, int endIndex)
    {
        using var stream = new MemoryStream();
        source.Document.Save(stream, false);
        var import = PdfSharp.Pdf.IO.PdfReader.Open(stream, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        for (var i = startIndex; i <= endIndex; i++)
            Document.AddPage(import.Pages[i]);
    }
}

public enum PdfPageOrientation { Portrait, Landscape }

/// <summary>Image compression asked for when a loaded document is saved.</summary>
public class PdfCompressionOptions
{
    public bool CompressImages { get; set; }
    public int ImageQuality { get; set; } = 100;
}

public class PdfSectionCollection
{
    private readonly PdfDocument _document;

    internal PdfSectionCollection(PdfDocument document) => _document = document;

    public PdfSection Add()
    {
        var section = new PdfSection(_document);
        section.PageSettings.Width = _document.PageSettings.Width;
        section.PageSettings.Height = _document.PageSettings.Height;
        section.PageSettings.Margins.All = _document.PageSettings.Margins.All;
        section.PageSettings.Orientation = _document.PageSettings.Orientation;
        return section;
    }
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
    public void SetMargins(float all) => Margins.All = all;
    public float Width { get; set; } = 595;
    public float Height { get; set; } = 842;
    public PdfPageOrientation Orientation { get; set; }
    public SizeF Size { get => new(Width, Height); set { Width = value.Width; Height = value.Height; } }
}

/// <summary>
/// Add makes a page with the section's settings; Count, the indexer and enumeration read the whole
/// document's pages (what PdfDocument.Pages shows).
/// </summary>
public class PdfSectionPageCollection : IEnumerable<PdfPageBase>
{
    private readonly PdfDocument _document;
    private readonly PdfSection _section;

    public int Count => _document.Document.PageCount;

    public PdfPageBase this[int index] => new PdfPage(_document.Document.Pages[index], _section.PageSettings.Margins.All) { Owner = this };

    public IEnumerator<PdfPageBase> GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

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
        if (_section.PageSettings.Orientation == PdfPageOrientation.Landscape && page.Height.Point > page.Width.Point)
            (page.Width, page.Height) = (page.Height, page.Width);
        return new PdfPage(page, _section.PageSettings.Margins.All) { Owner = this };
    }
}

/// <summary>
/// A page of a new or a loaded document.
/// </summary>
public enum PdfPageRotateAngle { RotateAngle0, RotateAngle90, RotateAngle180, RotateAngle270 }

public abstract class PdfPageBase
{
    internal readonly PdfSharp.Pdf.PdfPage Page;

    protected PdfPageBase(PdfSharp.Pdf.PdfPage page, float margin)
    {
        Page = page;
        Graphics = new PdfGraphics(page, margin);
    }

    /// <summary>
    /// The whole page, margins included.
    /// </summary>
    public SizeF Size => new((float)Page.Width.Point, (float)Page.Height.Point);

    public PdfGraphics Graphics { get; }

    /// <summary>The page's rotation, kept in the PDF page's /Rotate entry.</summary>
    public PdfPageRotateAngle Rotation
    {
        get => (PdfPageRotateAngle)(((Page.Rotate % 360 + 360) % 360) / 90);
        set => Page.Rotate = (int)value * 90;
    }
}

public class PdfPage : PdfPageBase
{
    private readonly float _margin;

    internal PdfPage(PdfSharp.Pdf.PdfPage page, float margin) : base(page, margin) => _margin = margin;

    internal PdfSectionPageCollection? Owner { get; init; }

    /// <summary>
    /// The area inside the margins.
    /// </summary>
    public SizeF GetClientSize() => new(Size.Width - 2 * _margin, Size.Height - 2 * _margin);
}
