/*
 * Extension methods that let callers read pages, count them, convert and serialize a Syncfusion
 * PDF whether it was created in memory (PdfDocument) or parsed from existing data
 * (PdfLoadedDocument). Each type-dependent method checks for the loaded type first, then the
 * created one, and throws for any other subclass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

namespace PrivaTor
{
    public static class PDFExtensions
    {
        public static IEnumerable<PdfPageBase> GetPages(this PdfDocumentBase doc)
        {
            if (doc is PdfLoadedDocument loaded)
                return loaded.Pages.Cast<PdfPageBase>();

            if (doc is PdfDocument pdf)
                return pdf.Pages.Cast<PdfPageBase>();

            // Any other PdfDocumentBase subclass is rejected rather than handled; the methods
            // below follow the same rule.
            throw new Exception($"Unsupported PDF Document type {doc.GetType()}");
        }

        public static PdfPageBase GetPage(this PdfDocumentBase doc, int index)
        {
            if (doc is PdfLoadedDocument loaded)
                return loaded.Pages[index];

            if (doc is PdfDocument pdf)
                return pdf.Pages[index];

            throw new Exception($"Unsupported PDF Document type {doc.GetType()}");
        }

        public static int PageCount(this PdfDocumentBase doc)
        {
            if (doc is PdfLoadedDocument loaded)
                return loaded.Pages.Count;

            if (doc is PdfDocument pdf)
                return pdf.Pages.Count;

            throw new Exception($"Unsupported PDF Document type {doc.GetType()}");
        }

        public static PdfLoadedDocument AsLoadedDocument(this PdfDocumentBase doc)
        {
            if (doc is PdfLoadedDocument loaded)
                return loaded;

            // A created document is written to memory and parsed back, so the caller gets a new
            // loaded document separate from the one passed in.
            if (doc is PdfDocument pdf)
            {
                using var stream = new MemoryStream();
                pdf.Save(stream);
                return new PdfLoadedDocument(stream.ToArray());
            }
            throw new Exception($"Unsupported PDF Document type {doc.GetType()}");
        }

        /// <summary>
        /// Works on any document type, because Save is called through the base class without a type
        /// check.
        /// </summary>
        public static byte[] SaveToBytes(this PdfDocumentBase doc)
        {
            using var stream = new MemoryStream();
            doc.Save(stream);

            return stream.ToArray();
        }
    }
}
