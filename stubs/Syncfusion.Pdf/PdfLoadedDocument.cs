// Stand-in for Syncfusion.Pdf.Parsing: an existing PDF opened through PDFsharp's reader, its pages
// and annotations, annotation export and import, and pages rendered to bitmaps with PDFtoImage.
using System.Globalization;
using System.Xml.Linq;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Syncfusion.Pdf.Interactive;

namespace Syncfusion.Pdf.Parsing;

public class PdfLoadedDocument : PdfDocumentBase
{
    public PdfLoadedDocument(Stream stream) : base(PdfReader.Open(stream, PdfDocumentOpenMode.Modify))
    {
        Pages = new PdfLoadedPageCollection(Document);
    }

    public PdfLoadedDocument(byte[] data) : this(new MemoryStream(data))
    {
    }

    public PdfLoadedPageCollection Pages { get; }

    public int PageCount => Document.PageCount;

    /// <summary>
    /// Asks for compressed content when saved.
    /// </summary>
    public PdfCompressionOptions? CompressionOptions
    {
        get => _compression;
        set
        {
            _compression = value;
            Document.Options.CompressContentStreams = value != null;
            Document.Options.NoCompression = value == null;
        }
    }

    private PdfCompressionOptions? _compression;

    /// <summary>
    /// Writes the annotations as XML: one element per annotation, named by its subtype, with the
    /// page index and the annotation's own entries (numbers, names, text and arrays of them).
    /// </summary>
    public void ExportAnnotations(Stream stream, AnnotationDataFormat format, PdfExportAnnotationCollection collection)
    {
        var annots = new XElement("annots");
        foreach (var annotation in collection)
        {
            var element = new XElement(annotation.Dictionary.Elements.GetName("/Subtype").TrimStart('/'),
                new XAttribute("page", annotation.PageIndex));
            foreach (var key in annotation.Dictionary.Elements.Keys)
                if (AnnotationValues.Write(annotation.Dictionary.Elements[key]) is { } value)
                    element.Add(new XAttribute(key.TrimStart('/'), value));
            annots.Add(element);
        }
        new XDocument(new XElement("xfdf", annots)).Save(stream);
    }

    /// <summary>
    /// Adds the annotations that ExportAnnotations wrote to their pages.
    /// </summary>
    public void ImportAnnotations(Stream stream, AnnotationDataFormat format)
    {
        var root = XDocument.Load(stream).Root;
        foreach (var element in root?.Element("annots")?.Elements() ?? Enumerable.Empty<XElement>())
        {
            var page = Document.Pages[int.Parse(element.Attribute("page")!.Value, CultureInfo.InvariantCulture)];
            var annotation = new GenericAnnotation(Document);
            annotation.Elements.SetName("/Type", "/Annot");
            annotation.Elements.SetName("/Subtype", "/" + element.Name.LocalName);
            foreach (var attribute in element.Attributes().Where(a => a.Name != "page" && a.Name != "Type" && a.Name != "Subtype"))
                annotation.Elements["/" + attribute.Name.LocalName] = AnnotationValues.Read(attribute.Value);
            page.Annotations.Add(annotation);
        }
    }

    /// <summary>
    /// Renders the pages from start to end at 96 dots per inch.
    /// </summary>
    public System.Drawing.Bitmap[] ExportAsImage(int startIndex, int endIndex) => ExportAsImage(startIndex, endIndex, 96, 96);

    /// <summary>Renders one page at 96 dots per inch.</summary>
    public System.Drawing.Bitmap ExportAsImage(int pageIndex) => ExportAsImage(pageIndex, pageIndex)[0];

    /// <summary>Renders one page scaled to size, keeping its proportions when asked to.</summary>
    public System.Drawing.Bitmap ExportAsImage(int pageIndex, System.Drawing.SizeF size, bool keepAspectRatio)
    {
        using var page = ExportAsImage(pageIndex);
        var scaleX = size.Width / page.Width;
        var scaleY = size.Height / page.Height;
        if (keepAspectRatio)
            scaleX = scaleY = Math.Min(scaleX, scaleY);
        return new System.Drawing.Bitmap(page, Math.Max(1, (int)(page.Width * scaleX)), Math.Max(1, (int)(page.Height * scaleY)));
    }

    /// <summary>
    /// Renders the pages from start to end at the given resolution.
    /// </summary>
    public System.Drawing.Bitmap[] ExportAsImage(int startIndex, int endIndex, float dpiX, float dpiY)
    {
        using var pdf = new MemoryStream();
        Document.Save(pdf, false);
        var bitmaps = new List<System.Drawing.Bitmap>();
        for (var i = startIndex; i <= endIndex; i++)
        {
            pdf.Position = 0;
            var png = new MemoryStream();
            PDFtoImage.Conversion.SavePng(png, pdf, i, true, null, new PDFtoImage.RenderOptions(Dpi: (int)Math.Round(Math.Max(dpiX, dpiY))));
            png.Position = 0;
            bitmaps.Add(new System.Drawing.Bitmap(png));
        }
        return bitmaps.ToArray();
    }

    private sealed class GenericAnnotation(PdfSharp.Pdf.PdfDocument document) : PdfSharp.Pdf.Annotations.PdfAnnotation(document);
}

public class PdfLoadedPageCollection : IEnumerable<PdfPageBase>
{
    private readonly PdfSharp.Pdf.PdfDocument _document;

    internal PdfLoadedPageCollection(PdfSharp.Pdf.PdfDocument document) => _document = document;

    public int Count => _document.PageCount;

    public PdfPageBase this[int index] => new PdfLoadedPage(_document.Pages[index], index);

    public IEnumerator<PdfPageBase> GetEnumerator()
    {
        for (var i = 0; i < Count; i++)
            yield return this[i];
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PdfLoadedPage : PdfPageBase
{
    internal PdfLoadedPage(PdfSharp.Pdf.PdfPage page, int index) : base(page, 0)
    {
        Annotations = new PdfLoadedAnnotationCollection(page, index);
    }

    public PdfLoadedAnnotationCollection Annotations { get; }
}

/// <summary>
/// Annotation entries as text and back: numbers, names (/Name), text ((text)) and [arrays].
/// Entries that refer to other objects are left out.
/// </summary>
internal static class AnnotationValues
{
    public static string? Write(PdfItem? item) => item switch
    {
        PdfInteger i => i.Value.ToString(CultureInfo.InvariantCulture),
        PdfReal r => r.Value.ToString("R", CultureInfo.InvariantCulture),
        PdfName n => n.Value,
        PdfString s => "(" + s.Value + ")",
        PdfBoolean b => b.Value ? "true" : "false",
        PdfArray a => a.Elements.All(e => Write(e) != null) ? "[" + string.Join(" ", a.Elements.Select(Write)) + "]" : null,
        _ => null
    };

    public static PdfItem Read(string text)
    {
        var position = 0;
        return ReadItem(text, ref position);
    }

    private static PdfItem ReadItem(string text, ref int position)
    {
        while (position < text.Length && text[position] == ' ') position++;
        if (text[position] == '[')
        {
            position++;
            var array = new PdfArray();
            while (true)
            {
                while (position < text.Length && text[position] == ' ') position++;
                if (text[position] == ']') { position++; return array; }
                array.Elements.Add(ReadItem(text, ref position));
            }
        }
        if (text[position] == '(')
        {
            var end = text.LastIndexOf(')');
            var value = text.Substring(position + 1, end - position - 1);
            position = end + 1;
            return new PdfString(value);
        }
        var start = position;
        while (position < text.Length && text[position] != ' ' && text[position] != ']') position++;
        var token = text.Substring(start, position - start);
        if (token.StartsWith('/')) return new PdfName(token);
        if (token is "true" or "false") return new PdfBoolean(token == "true");
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)) return new PdfInteger(integer);
        return new PdfReal(double.Parse(token, CultureInfo.InvariantCulture));
    }
}
