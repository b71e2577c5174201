using System.Diagnostics.CodeAnalysis;

using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace PRS.Avalonia.Modules;

public static class PdfUtils
{
    /// <summary>
    /// Returns false instead of throwing when the stream cannot be parsed as a PDF, so the caller
    /// can try another format.
    /// </summary>
    public static bool TryRenderPDF(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
    {
        try
        {
            var document = new PdfLoadedDocument(stream);
            doc = document;
            return true;
        }
        catch(Exception e)
        {
            // Failed to render as a PDF
        }

        doc = null;
        return false;
    }

    public static bool TryRenderImage(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
    {
        try
        {
            // try rendering as an image    
            // create a PDF file
            PdfBitmap image = new PdfBitmap(stream);

            PdfDocument document = new PdfDocument();

            //Create a new PdfSection
            PdfSection section = document.Sections.Add();

            //Set Margin to Page
            section.PageSettings.Margins.All = 0;

            //Set the Width and Height for page
            section.PageSettings.Width = image.Width;
            // The page is sized to the image's pixel dimensions with zero margins, so the image
            // fills the page without scaling.
            section.PageSettings.Height = image .Height;


            //Adding a new page to the section
            PdfPage page = section.Pages.Add();

            //Draw image in the PDF page
            page.Graphics.DrawImage(image, 0, 0, page.Size.Width, page.Size.Height);    
            
            doc = document;  
            return true;
        }
        catch(Exception e)
        {
            // Failed to render as an image
        }

        doc = null;
        return false;
    }
    
    public static bool TryRenderText(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
    {
        try
        {
            // try rendering as a text document
            // convert a stream to a string
            
            byte[] buffer = new byte[stream.Length];   
            // Reads the whole stream in one call, so the stream must support Length and all the
            // bytes must still be unread.
            stream.Read(buffer, 0, (int)stream.Length);

            string text = System.Text.Encoding.UTF8.GetString(buffer);       
            
            // create a PdfDocument to contain the text
            PdfDocument document = new PdfDocument();
            PdfPage page = document.Pages.Add();
            
            PdfStandardFont font = new PdfStandardFont(PdfFontFamily.Courier, 14);
            
            PdfTextElement textelement = new PdfTextElement(text, font);
             
            //Creating the layout format for text
            PdfLayoutFormat format = new PdfLayoutFormat();
            format.Layout = PdfLayoutType.Paginate;
            // Paginate with FitPage lets long text continue onto new pages rather than being
            // clipped to the first one.
            format.Break = PdfLayoutBreakType.FitPage;

            //Draw the text in PDF page
            textelement.Draw(page, new System.Drawing.RectangleF(0, 0, page.GetClientSize().Width, page.GetClientSize().Height), format);

            // return the text in a document          
            doc = document; 
            return true;
        }
        catch(Exception e)
        {
            
        }

        doc = null;    
        return false;
    }

    public static PdfDocumentBase RenderToPDF(string filename, Stream stream)
    {
        var extension = Path.GetExtension(filename).ToLower();
        var start = stream.CanSeek ? stream.Position : 0;
        if(extension == ".pdf") // Allow PDF to take precedence
        {
            // Every fallback reuses the same stream, rewound to where it started before each attempt.
            if(TryRenderPDF(stream, out var doc) 
               || (Rewind(stream, start) && TryRenderImage(stream, out doc))
               || (Rewind(stream, start) && TryRenderText(stream, out doc)))
            {
                return doc;
            }
        }
        else if(extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
        {
            if(TryRenderImage(stream, out var doc)
               || (Rewind(stream, start) && TryRenderPDF(stream, out doc))
               || (Rewind(stream, start) && TryRenderText(stream, out doc)))
            {
                return doc;
            }
        }
        else
        {
            if(TryRenderImage(stream, out var doc)
               || (Rewind(stream, start) && TryRenderPDF(stream, out doc))
               || (Rewind(stream, start) && TryRenderText(stream, out doc)))
            {
                return doc;
            }
        }
        
        // Reached only when all three attempts fail, including when text rendering itself throws.
        throw new Exception("Could not render file to PDF");
    }

    private static bool Rewind(Stream stream, long position)
    {
        if(stream.CanSeek) stream.Position = position;
        return true;
    }

    /// <summary>
    /// Converts a newly built PdfDocument into a PdfLoadedDocument by saving it and parsing the
    /// bytes back in. An existing loaded document is returned as it is.
    /// </summary>
    public static PdfLoadedDocument AsLoadedDocument(this PdfDocumentBase doc)
    {
        if(doc is PdfLoadedDocument pdf) return pdf;

        if (doc is PdfDocument pdfDoc)
        {
            // The stream is disposed here, but ToArray has already copied its bytes, so the loaded
            // document does not depend on it.
            using var stream = new MemoryStream();
            pdfDoc.Save(stream);
            return new PdfLoadedDocument(stream.ToArray()); 
        }

        throw new Exception($"Unsupported PDF Document type {doc.GetType()}");
    }
}
