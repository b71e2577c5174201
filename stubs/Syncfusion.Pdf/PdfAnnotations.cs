// Stand-in for Syncfusion.Pdf.Interactive: the annotations of a loaded page over PDFsharp's
// annotation dictionaries, typed by their subtype.
using PdfSharp.Pdf;

namespace Syncfusion.Pdf.Interactive;

public enum AnnotationDataFormat { Xfdf, Fdf, Json }

public abstract class PdfAnnotation
{
    internal readonly PdfDictionary Dictionary;
    internal readonly int PageIndex;

    protected PdfAnnotation(PdfDictionary dictionary, int pageIndex)
    {
        Dictionary = dictionary;
        PageIndex = pageIndex;
    }

    /// <summary>
    /// The annotation's title entry (/T).
    /// </summary>
    public string Author
    {
        get => Dictionary.Elements.GetString("/T");
        set => Dictionary.Elements.SetString("/T", value);
    }

    public string Subject
    {
        get => Dictionary.Elements.GetString("/Subj");
        set => Dictionary.Elements.SetString("/Subj", value);
    }

    /// <summary>
    /// A flattened annotation is locked and read-only (flags 64 and 128 beside Print), so it
    /// can no longer be edited or deleted; it is not merged into the page content.
    /// </summary>
    public bool Flatten
    {
        get => (Dictionary.Elements.GetInteger("/F") & 192) == 192;
        set => Dictionary.Elements.SetInteger("/F", value ? Dictionary.Elements.GetInteger("/F") | 4 | 64 | 128 : Dictionary.Elements.GetInteger("/F") & ~192);
    }
}

public class PdfLoadedAnnotation : PdfAnnotation
{
    internal PdfLoadedAnnotation(PdfDictionary dictionary, int pageIndex) : base(dictionary, pageIndex)
    {
    }

    internal static PdfLoadedAnnotation Create(PdfDictionary dictionary, int pageIndex) => dictionary.Elements.GetName("/Subtype") switch
    {
        "/Line" => new PdfLoadedLineAnnotation(dictionary, pageIndex),
        "/Circle" => new PdfLoadedEllipseAnnotation(dictionary, pageIndex),
        "/Square" => new PdfLoadedRectangleAnnotation(dictionary, pageIndex),
        "/FreeText" => new PdfLoadedFreeTextAnnotation(dictionary, pageIndex),
        "/Ink" => new PdfLoadedInkAnnotation(dictionary, pageIndex),
        "/Popup" => new PdfLoadedPopupAnnotation(dictionary, pageIndex),
        "/Stamp" => new PdfLoadedRubberStampAnnotation(dictionary, pageIndex),
        _ => new PdfLoadedAnnotation(dictionary, pageIndex)
    };
}

public class PdfLoadedLineAnnotation : PdfLoadedAnnotation { internal PdfLoadedLineAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedEllipseAnnotation : PdfLoadedAnnotation { internal PdfLoadedEllipseAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedRectangleAnnotation : PdfLoadedAnnotation { internal PdfLoadedRectangleAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedSquareAnnotation : PdfLoadedAnnotation { internal PdfLoadedSquareAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedFreeTextAnnotation : PdfLoadedAnnotation { internal PdfLoadedFreeTextAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedInkAnnotation : PdfLoadedAnnotation { internal PdfLoadedInkAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedPopupAnnotation : PdfLoadedAnnotation { internal PdfLoadedPopupAnnotation(PdfDictionary d, int p) : base(d, p) { } }
public class PdfLoadedRubberStampAnnotation : PdfLoadedAnnotation { internal PdfLoadedRubberStampAnnotation(PdfDictionary d, int p) : base(d, p) { } }

public class PdfLoadedAnnotationCollection : IEnumerable<PdfLoadedAnnotation>
{
    private readonly PdfSharp.Pdf.PdfPage _page;
    private readonly int _pageIndex;

    internal PdfLoadedAnnotationCollection(PdfSharp.Pdf.PdfPage page, int pageIndex)
    {
        _page = page;
        _pageIndex = pageIndex;
    }

    public int Count => _page.Annotations.Count;

    public IEnumerator<PdfLoadedAnnotation> GetEnumerator()
    {
        for (var i = 0; i < _page.Annotations.Count; i++)
            yield return PdfLoadedAnnotation.Create(_page.Annotations[i], _pageIndex);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class PdfExportAnnotationCollection : List<PdfLoadedAnnotation>
{
}
