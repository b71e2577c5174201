// Stand-in for Syncfusion.Pdf.Parsing: an existing PDF opened through PDFsharp's reader.
using PdfSharp.Pdf.IO;

namespace Syncfusion.Pdf.Parsing;

public class PdfLoadedDocument : PdfDocumentBase
{
    public PdfLoadedDocument(Stream stream) : base(PdfReader.Open(stream, PdfDocumentOpenMode.Modify))
    {
    }
}
