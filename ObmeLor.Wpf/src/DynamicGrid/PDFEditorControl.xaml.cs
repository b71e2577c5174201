/*
 * Shows a stored document as a PDF in a Syncfusion viewer, lets the user mark it up with lines,
 * shapes, ink and text, and keeps those markups as separate annotation records on the server.
 * Setting Document first harvests the markups of the previous document. LoadPDF then fetches the
 * file, or reads a local cache checked against the server CRC, and cleans it through Ghostscript
 * and flattening. It stamps an optional watermark and imports the stored annotations as XFDF
 * before handing the result to the viewer. On unload or document change, UnloadPDFAnnotations
 * re-exports every viewer annotation, matches it to its record through the Author field and saves
 * or deletes records. The toolbar handlers switch the viewer's annotation mode and redraw the
 * button icons to show the selected tool.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObmeLor.Core;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Windows.PdfViewer;


using PrintDialog = System.Windows.Controls.PrintDialog;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using PdfGraphics = Syncfusion.Pdf.Graphics.PdfGraphics;
using ObmeLor.Clients;
using Ghostscript.NET;
using Ghostscript.NET.Processor;
using Syncfusion.Pdf.Parsing;
using Syncfusion.Pdf.Interactive;
using ObmeLor.Dxf;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    public partial class PDFEditorControl : UserControl, IDocumentEditor
    {
        /// <summary>
        /// Defaults to true; when false, UpdateButtons collapses every markup tool button.
        /// </summary>
        public bool EditAllowed { get; set; } = true;


        private IEntityDocument _document;

        /// <summary>
        /// Bytes of the PDF after download and cleanup, or as read from the cache, before the
        /// watermark and annotations are added; cleared by UnloadCurrentPDF.
        /// </summary>
        private byte[] pdfdocument;

        /// <summary>
        /// HTML-style colour string read both by ColorTranslator.FromHtml for the icon and by the
        /// WPF ColorConverter for the tool settings, so it must parse in both, e.g. "#FF0000".
        /// </summary>
        public string LineColor { get; set; }
        /// <summary>
        /// Font size for new free text markups, edited within 4 to 96 by PdfSize_Click and drawn on
        /// the size button icon.
        /// </summary>
        public int TextSize { get; set; }

        public bool SaveAllowed { get; set; }
        public bool ButtonsVisible { get; set; }

        /// <summary>
        /// Text stamped across every page on load; ignored when the document is superseded, which
        /// uses "SUPERCEDED" instead.
        /// </summary>
        public string Watermark { get; set; }

        /// <summary>
        /// IDs of the annotation records loaded for the current document. During a harvest each ID
        /// found again in the viewer is removed, so whatever remains names records the user
        /// deleted.
        /// </summary>
        private readonly List<Guid> currentAnnotations = new List<Guid>();
        /// <summary>
        /// XFDF of all annotations as they stood right after load, built by AnnotationsToString.
        /// </summary>
        private String CurrentAnnotations = "";

        private EntityDocumentAnnotationType AnnotationType = EntityDocumentAnnotationType.Stamp_OK;

        /// <summary>
        /// Set by FlattenPdf when a page's annotations cannot be flattened; reset before each
        /// download and, when true, makes LoadPDF rasterize the file.
        /// </summary>
        bool AnnotationError;

        /// <summary>
        /// Raised by PdfColor_Click with the new colour and the current text size.
        /// </summary>
        public PDFSettingsChangedEvent PDFSettingsChanged { get; set; }

        /// <summary>
        /// Raised by the Document setter with the newly assigned document, whether or not the
        /// control is loaded yet.
        /// </summary>
        public PDFDocumentLoadedEvent PDFDocumentLoaded { get; set; }

        public PDFEditorControl()
        {
            InitializeComponent();
            // The save button stays hidden until a host sets SaveAllowed, while the toolbar column
            // is shown by default.
            SaveAllowed = false;
            ButtonsVisible = true; // This is on by default!
            PdfViewer.ReferencePath = AppDomain.CurrentDomain.BaseDirectory;
            PdfViewer.PrinterSettings.PageSize = PdfViewerPrintSize.Fit;

            // Loading waits for the Loaded event when Document is set before the control is in the
            // visual tree; Unloaded harvests annotations when it leaves.
            Loaded += PDFEditorControl_Loaded;
            Unloaded += PDFEditorControl_Unloaded;
            
        }

        private void PDFEditorControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The LoadedDocument check stops a second load when the control is loaded again with
            // its PDF still in the viewer.
            if (Document != null && PdfViewer.LoadedDocument == null)
                LoadPDF();
        }

        private void PDFEditorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (Document != null)
                UnloadPDF();
        }

        public IEntityDocument Document
        {
            get => _document;
            set
            {
                // Must run before _document changes: UnloadPDF harvests annotations against the
                // current Document.ID, so swapping first would file the old markups under the new
                // document.
                UnloadPDF();
                _document = value;
                // If the control is not loaded yet, the Loaded handler performs the load instead.
                if (IsLoaded)
                    LoadPDF();

                PDFDocumentLoaded?.Invoke(this, value);
            }
        }

        /// <summary>
        /// Harvests the current document's annotations and drops the cached bytes without unloading
        /// the viewer.
        /// </summary>
        private void UnloadCurrentPDF()
        {
            UnloadPDFAnnotations();
            pdfdocument = null;
        }

        private string AnnotationsToString()
        {
            // Works on a reparsed saved copy, so SaveAnnotation's rewrite of Author touches the
            // copy and not the annotations in the viewer. The result is the concatenated XFDF of
            // every annotation; a page whose annotations cannot be read is logged and its
            // remaining annotations are left out.
            MemoryStream stream = new MemoryStream();
            PdfViewer.LoadedDocument.Save(stream);
            stream.Position = 0;

            PdfLoadedDocument doc = new PdfLoadedDocument(stream);

            StringBuilder result = new StringBuilder();

            for (int i = 0; i < doc.Pages.Count; i++)
            {
                PdfLoadedPage page = doc.Pages[i] as PdfLoadedPage;
                try
                {
                    foreach (PdfLoadedAnnotation annotation in page.Annotations)
                    {
                        result.Append(SaveAnnotation(doc, annotation));
                    }
                }
                catch (Exception ex)
                {
                    Logger.Send(LogType.Error, ClientFactory.UserID, $"*** Unable to retreive Annotations ***\n{ex.StackTrace}");
                }
            }
            return result.ToString();
        }

        private void UnloadPDFAnnotations()
        {
            // Harvest the annotations
            try
            {
                // The harvest runs only when the viewer reports edits; otherwise the stored
                // records are left untouched.
                if (Document != null && PdfViewer.IsDocumentEdited)
                {
                    // A reparsed copy again, so that SaveAnnotation overwriting Author does not
                    // alter the viewer's own annotations.
                    MemoryStream stream = new MemoryStream();
                    PdfViewer.LoadedDocument.Save(stream);
                    stream.Position = 0;

                    PdfLoadedDocument doc = new PdfLoadedDocument(stream);

                    if (Document != null)
                    {
                        // Existing records are loaded first so that each viewer annotation updates
                        // its matching record in place rather than creating a duplicate.
                        List<EntityDocumentAnnotation> documentAnnotations =
                            new Client<EntityDocumentAnnotation>()
                                .Load(Filter<EntityDocumentAnnotation>.Where(x => x.EntityDocument).IsEqualTo(Document.ID)).ToList();
                        for (int i = 0; i < doc.Pages.Count; i++)
                        {
                            PdfLoadedPage page = doc.Pages[i] as PdfLoadedPage;
                            foreach (PdfLoadedAnnotation annotation in page.Annotations)
                            {
                                // Type and ID are read before SaveAnnotation, which overwrites
                                // Author with the placeholder GUID.
                                EntityDocumentAnnotationType type = GetAnnotationType(annotation);
                                // Popups are not stored as records; any record already typed Pop
                                // is deleted below.
                                if (type != EntityDocumentAnnotationType.Pop)
                                {
                                    // Author holds the record ID that LoadAnnotation wrote in. An
                                    // annotation drawn in this session has no such ID, parses to
                                    // Guid.Empty and gets a new record.
                                    Guid id = Guid.Empty;
                                    if (!string.IsNullOrWhiteSpace(annotation.Author))
                                        Guid.TryParse(annotation.Author, out id);
                                    // Marks the record as still present so it is not deleted
                                    // below.
                                    if (currentAnnotations.Contains(id))
                                        currentAnnotations.Remove(id);

                                    var item = id.Equals(Guid.Empty)
                                        ? null
                                        : documentAnnotations.FirstOrDefault(x => x.ID.Equals(id));
                                    // Also reached when the Author GUID names no record of this
                                    // document; that annotation is then stored as a new record.
                                    if (item == null)
                                    {
                                        item = new EntityDocumentAnnotation()
                                        {
                                            EntityDocument = Document.ID
                                        };
                                        documentAnnotations.Add(item);
                                    }

                                    // Page is the zero-based page index in the viewer.
                                    item.Page = i;
                                    item.Type = type;
                                    item.Data = SaveAnnotation(doc, annotation);
                                }
                            }

                        }
                        // Only records whose values changed are sent, so unchanged annotations
                        // cause no write.
                        new Client<EntityDocumentAnnotation>().Save(documentAnnotations.Where(x => x.IsChanged()));

                        // Records whose ID never turned up in the viewer were removed by the user;
                        // popup records are dropped as well.
                        EntityDocumentAnnotation[] deleted = documentAnnotations
                            .Where(x => currentAnnotations.Contains(x.ID) || x.Type == EntityDocumentAnnotationType.Pop).ToArray();
                        if (deleted.Any())
                            new Client<EntityDocumentAnnotation>().Delete(deleted);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, including an unknown annotation type thrown by GetAnnotationType,
                // ends the whole pass here; if it happens before the Save call, nothing from this
                // pass is saved or deleted.
                MessageBox.Show("Unable to Save Annotations: " + e.Message + "\n" + e.StackTrace);
            }
        }
        /// <summary>
        /// Maps a loaded annotation to the stored type. Rectangle and square both map to Rectangle.
        /// A rubber stamp is Warning or Error only when its Subject is exactly that text, and OK
        /// otherwise, including an empty subject. Any other annotation class throws.
        /// </summary>
        public EntityDocumentAnnotationType GetAnnotationType(PdfAnnotation annotation)
        {
            if (annotation is PdfLoadedLineAnnotation)
                return EntityDocumentAnnotationType.Line;
            else if (annotation is PdfLoadedEllipseAnnotation)
                return EntityDocumentAnnotationType.Ellipse;
            else if (annotation is PdfLoadedRectangleAnnotation)
                return EntityDocumentAnnotationType.Rectangle;
            else if (annotation is PdfLoadedSquareAnnotation)
                return EntityDocumentAnnotationType.Rectangle;
            else if (annotation is PdfLoadedFreeTextAnnotation)
                return EntityDocumentAnnotationType.Freetext;
            else if (annotation is PdfLoadedInkAnnotation)
                return EntityDocumentAnnotationType.Ink;
            else if (annotation is PdfLoadedPopupAnnotation)
                return EntityDocumentAnnotationType.Pop;
            else if (annotation is PdfLoadedRubberStampAnnotation)
            {
                if (!string.IsNullOrWhiteSpace(annotation.Subject))
                {
                    if (annotation.Subject.Equals("Warning"))
                        return EntityDocumentAnnotationType.Stamp_Warning;
                    if (annotation.Subject.Equals("Error"))
                        return EntityDocumentAnnotationType.Stamp_Error;
                }

                return EntityDocumentAnnotationType.Stamp_OK;
            }
            else
                throw new Exception("Unknown Annotation: " + annotation.GetType().Name);
        }
        /// <summary>
        /// Overwrites Author on the passed annotation with the placeholder CoreUtils.FullGuid, then
        /// exports just this one annotation as XFDF text. The placeholder keeps the stored text
        /// independent of the record ID, which LoadAnnotation puts back.
        /// </summary>
        public string SaveAnnotation(PdfLoadedDocument doc, PdfLoadedAnnotation annotation)
        {
            annotation.Author = CoreUtils.FullGuid.ToString();
            MemoryStream ms = new MemoryStream();
            PdfExportAnnotationCollection collection = new PdfExportAnnotationCollection();
            collection.Add(annotation);
            doc.ExportAnnotations(ms, AnnotationDataFormat.Xfdf, collection);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Reverses SaveAnnotation: every occurrence of the placeholder GUID becomes the record ID.
        /// After import the annotation's Author therefore identifies its record for the next
        /// harvest, e.g. a stored Author of FullGuid with id X imports with Author X.
        /// </summary>
        public void LoadAnnotation(PdfLoadedDocument doc, string encoded, Guid id)
        {
            string clean = encoded.Replace(CoreUtils.FullGuid.ToString(), id.ToString());
            MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(clean));
            doc.ImportAnnotations(ms, AnnotationDataFormat.Xfdf);
        }

        private void UnloadPDF()
        {
            // Does nothing when no document is set, so the first assignment to Document skips
            // harvesting. Errors in harvesting or unloading are logged rather than thrown, so the
            // setter always goes on to the new document.
            if (Document != null)
            {
                try
                {
                    UnloadPDFAnnotations();
                    PdfViewer.Unload(true);
                }
                catch (Exception e)
                {
                    Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                }
            }
        }

        /// <summary>
        /// Decides whether the local cache can be used. The cache is "{id}.ffd" in
        /// CoreUtils.GetPath(), plus pdfindex.json mapping document IDs to the CRC seen at
        /// download. The method returns true when the file, the index or the entry is missing, when
        /// the server has no row, or when the server CRC differs from the indexed one.
        /// </summary>
        private bool DownloadNeeded(Guid id)
        {
            string path = Path.Combine(CoreUtils.GetPath(), $"{id}.ffd");
            if (!File.Exists(path))
                return true;
            string date = Path.Combine(CoreUtils.GetPath(), "pdfindex.json");
            if (!File.Exists(date))
                return true;
            Dictionary<Guid, string> index = Serialization.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(date));
            if (!index.ContainsKey(id))
                return true;

            var client = new Client<Document>();
            // Only the CRC column is queried, so the check does not fetch the file data.
            var result = client.Query(Filter<Document>.Where(x => x.ID).IsEqualTo(id), Columns.None<Document>().Add(x => x.CRC));

            var row = result.Rows.FirstOrDefault();

            // A missing server row also forces a download, which LoadPDF then reports as "Unable
            // to Load File!".
            if (row == null) return true;

            bool revised = row.Get<Document, string>(v => v.CRC) != index[id];

            if (revised)
            {
                // BeginInvoke queues the notice on the dispatcher instead of showing it inside
                // this check, and the refresh goes ahead.
                Dispatcher.BeginInvoke(() =>
                {
                    MessageBox.Show("This PDF has been revised, and will now refresh.\n\nPlease check the drawing for any applicable changes.");
                });
                return true;
            }

            return false;
        }

        // Load the PDF from the database
        private void LoadPDF()
        {

            if (Document == null) return;

            // The cache file is keyed by the inner Document.Document.ID, the stored file, while
            // annotations are keyed by the outer Document.ID.
            var filename = Path.Combine(CoreUtils.GetPath(), $"{Document.Document.ID}.ffd");

            // Block the user from doing anything, we have LOADING SCREEN
            using (new WaitCursor(null))
            {
                // A fresh download runs the cleanup pipeline and refreshes the cache; a cache hit
                // reuses bytes that were cleaned when they were cached.
                if (DownloadNeeded(Document.Document.ID))
                {
                    var client = new Client<Document>();
                    var result = client.Query(Filter<Document>.Where(x => x.ID).IsEqualTo(Document.Document.ID));

                    if (!result.Rows.Any())
                    {
                        MessageBox.Show("Unable to Load File!");
                        return;
                    }

                    var data = result.Rows.FirstOrDefault().ToObject<Document>();

                    String date = Path.Combine(CoreUtils.GetPath(), "pdfindex.json");
                    Dictionary<Guid, string> index = new Dictionary<Guid, string>();
                    if (File.Exists(date))
                        index = Serialization.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(date));

                    // The index entry is written before the file is processed, so it records the
                    // new CRC even if a cleanup stage fails.
                    index[Document.Document.ID] = data.CRC;

                    File.WriteAllText(date, Serialization.Serialize(index));

                    // Reset so that only a flatten failure during this load can trigger
                    // rasterizing.
                    AnnotationError = false;

                    pdfdocument = data.Data;

                    // Render the PDF with GhostScript to Remove Bad Annotations
                    try
                    {
                        // Each stage replaces pdfdocument only on success; a failing stage is
                        // logged and the next stage receives the previous bytes.
                        pdfdocument = GhostScriptIt(pdfdocument);
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Information, "", "Ghostscript: " + e.Message + "\n" + e.StackTrace);
                    }

                    // Flatten the Doc - ensures we copy editing properties
                    try
                    {
                        pdfdocument = FlattenPdf(pdfdocument);
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Error, "", "Flatten Error: " + e.Message + "\n" + e.StackTrace);
                    }

                    // Shouldn't be needed, but it flattens the PDF without issue
                    try
                    {
                        if (AnnotationError)
                            pdfdocument = RasterizePDF(pdfdocument);
                    }
                    catch (Exception e)
                    {
                        Logger.Send(LogType.Error, "", "Rasterize Error: " + e.Message + "\n" + e.StackTrace);
                    }

                    // The cleaned bytes are cached without watermark or annotations, which are
                    // added afresh on every load.
                    File.WriteAllBytes(filename, pdfdocument);
                }
                else
                {
                    pdfdocument = File.ReadAllBytes(filename);
                }

                // Rasterize or Load the downloaded cached PDF

                if (pdfdocument.Any())
                {
                    PdfLoadedDocument doc = new PdfLoadedDocument(pdfdocument);

                    currentAnnotations.Clear();

                    // A non-empty Superceded value overrides Watermark.
                    string watermark = !CoreUtils.IsEmpty(Document.Superceded) ? "SUPERCEDED" : Watermark;

                    if (!string.IsNullOrWhiteSpace(watermark))
                    {
                        foreach (PdfPageBase page in doc.Pages)
                        {
                            RectangleF pdfPageRectangle =
                                new RectangleF(0, 0, page.Size.Width, page.Size.Height);
                            PdfGraphics graphics = page.Graphics;
                            // The font size is a tenth of the page width, e.g. a 600-point wide
                            // page gets 60-point text.
                            PdfFont font = new PdfStandardFont(PdfFontFamily.Helvetica, page.Size.Width / 10.0f,
                                PdfFontStyle.Bold);
                            graphics.Save();
                            graphics.SetTransparency(0.20f);
                            PdfStringFormat strFormat = new PdfStringFormat();
                            strFormat.Alignment = PdfTextAlignment.Center;
                            strFormat.LineAlignment = PdfVerticalAlignment.Middle;
                            // Worked example: if font.Height were 70, lineheight is 175; on an
                            // 800-point page the loop adds a line while 0, 175, 350, 525 and 700
                            // are below 800, giving five lines.
                            int lineheight = (int)Math.Round(font.Height * 2.5, 0);

                            List<String> lines = new List<string>();
                            while (lines.Count * lineheight < page.Size.Height)
                                lines.Add(watermark);

                            // Blank lines between copies spread the text down the page, centred
                            // both ways. Drawing at 20% transparency on the page graphics makes
                            // the watermark page content rather than an annotation, so a harvest
                            // never sees it.
                            graphics.DrawString(string.Join("\n\n", lines), font, PdfBrushes.Red, pdfPageRectangle,
                                strFormat);
                        }
                    }

                    // Add existing annotations
                    foreach (EntityDocumentAnnotation ann in new Client<EntityDocumentAnnotation>()
                                 .Load(Filter<EntityDocumentAnnotation>.Where(x => x.EntityDocument).IsEqualTo(Document.ID)).ToList())
                    {
                        try
                        {
                            // Every record is listed, even one with empty data or a failed import;
                            // such a record has no annotation in the viewer, so a harvest after an
                            // edited session deletes it.
                            currentAnnotations.Add(ann.ID);
                            if (!string.IsNullOrWhiteSpace(ann.Data))
                            {
                                // Freetext XFDF without a date attribute gets one with the current
                                // time in the form D:yyyyMMddHHmmss and a fixed +08'00' offset.
                                // The change is only in memory here; a later harvest writes fresh
                                // data for the record.
                                if (ann.Data.Contains("<freetext") && !ann.Data.Contains("date=\""))
                                {
                                    Logger.Send(LogType.Information, ClientFactory.UserID, $"Annotation #{ann.ID} has no date - inserting now..");
                                    ann.Data = ann.Data.Replace("<freetext",
                                        $"<freetext date=\"D:{DateTime.Now:yyyyMMddHHmmss}+08'00'\"");
                                }

                                LoadAnnotation(doc, ann.Data, ann.ID);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Send(LogType.Error, "", $"*** Unknown Error: {e.Message}\n{e.StackTrace}");
                        }

                    }

                    // The annotated document is saved to a stream and handed to the viewer, with
                    // FitWidth set before loading.
                    MemoryStream stream = new MemoryStream();
                    doc.Save(stream);
                    PdfViewer.ZoomMode = ZoomMode.FitWidth;
                    PdfViewer.Load(stream);

                    // Taken after the viewer holds the document, so it reflects the imported
                    // annotations.
                    CurrentAnnotations = AnnotationsToString();
                }

                // Runs even when no bytes were loaded, so the toolbar always reflects the current
                // Document with the hand tool icon selected.
                UpdateButtons(PdfNoneImage);
            }
        }

        /// <summary>
        /// Render the PDF through GhostScript to remove bad 'Viewing' annotations (ie. Avoids MuPDF rendering errors)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] GhostScriptIt(byte[] data)
        {
            // Ghostscript reads its input from a temp file; its output comes back through a pipe.
            String inputFile = Path.GetTempFileName();
            File.WriteAllBytes(inputFile, data);

            // Starts as the input, so a processing failure returns the bytes unchanged.
            byte[] result = data;
            var x = new GhostscriptVersionInfo(new Version(0, 0, 0), "gsdll64.dll", "", 0);
            var output = new GhostscriptPipedOutput();
            // The "%handle%" prefix followed by the pipe's client handle in hex lets Ghostscript
            // write to that handle as if it were a file, e.g. handle 1234 gives "%handle%4D2".
            string outputId =
                "%handle%" +
                int.Parse(output.ClientHandle)
                    .ToString("X2"); // we cannot use really the outputs but file names ...

            using (var processor = new GhostscriptProcessor(x, true))
            {
                // pdfwrite re-emits the PDF at compatibility level 1.4, and -dPreserveAnnots=false
                // leaves annotations out of the output. The other switches keep Ghostscript quiet,
                // non-interactive and in its restricted file access mode.
                List<string> switches = new List<string>
                {
                    "-empty",
                    "-dQUIET",
                    "-dSAFER",
                    "-dBATCH",
                    "-dNOPAUSE",
                    "-dNOPROMPT",
                    "-dCompatibilityLevel=1.4",
                    "-dPreserveAnnots=false",
                    "-sDEVICE=pdfwrite",
                    "-o" + outputId,
                    "-q",
                    "-f",
                    inputFile
                };
                try
                {
                    processor.StartProcessing(switches.ToArray(), null);
                    result = output.Data;
                }
                catch (Exception exception)
                {
                    // A Ghostscript failure is only written to the console. The method then
                    // returns the input unchanged, so LoadPDF carries on with the downloaded PDF.
                    Console.WriteLine(exception.Message);
                }
                finally
                {
                    // The pipe is disposed whether or not processing succeeded.
                    output.Dispose();
                    output = null;
                }
            }
            // The temp input file is removed once processing has finished.
            File.Delete(inputFile);
            return result;
        }

        /// <summary>
        /// Render the PDF as an unparseable (therefore uneditable) PDF (as a last ditch rendering resort)
        /// (Not used normally)
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private byte[] RasterizePDF(byte[] data)
        {
            // DPI follows display scaling, 96 times the device transform, e.g. 150% scaling gives
            // M11 = 1.5 and 144 DPI.
            PresentationSource source = PresentationSource.FromVisual(this);
            double PixelsPerInch = source != null
                ? 96.0 * source.CompositionTarget.TransformToDevice.M11 : 0.0;
            double PixelsPerInchY = source != null ? 96.0 * source.CompositionTarget.TransformToDevice.M22 : 0.0;
            // The input passes through Ghostscript again, so annotations are stripped before the
            // pages become images.
            PdfLoadedDocument pdf = new PdfLoadedDocument(GhostScriptIt(data));
            // One bitmap per page, indexed like pdf.Pages.
            Bitmap[] bitmaps = pdf.ExportAsImage(0, pdf.Pages.Count - 1, (float)PixelsPerInch, (float)PixelsPerInchY);

            PdfSection section = null;
            PdfDocument documentPdf = new PdfDocument();
            // Zero margins so each image fills its page exactly.
            documentPdf.PageSettings.Margins.All = 0f;
            for (int i = 0; i < pdf.Pages.Count; i++)
            {
                PdfLoadedPage loadedPage = pdf.Pages[i] as PdfLoadedPage;
                // Page size and orientation are section settings, so a new section starts only
                // when the size changes; consecutive pages of one size share a section.
                if (section == null || section.PageSettings.Size.Height != loadedPage.Size.Height ||
                    section.PageSettings.Size.Width != loadedPage.Size.Width)
                {
                    section = documentPdf.Sections.Add();
                    section.PageSettings.Size = loadedPage.Size;
                    // Taller than wide is portrait; square pages count as landscape.
                    section.PageSettings.Orientation = loadedPage.Size.Height > loadedPage.Size.Width
                        ? PdfPageOrientation.Portrait
                        : PdfPageOrientation.Landscape;
                }

                PdfPage page = section.Pages.Add();
                PdfGraphics graphics = page.Graphics;
                PdfBitmap image = new PdfBitmap(bitmaps[i]);
                
                // The image is stretched to the full section page, so each output page keeps its
                // source dimensions but carries no text or vector content.
                graphics.DrawImage(image, new RectangleF(0, 0, section.PageSettings.Size.Width, section.PageSettings.Size.Height));
            }
            MemoryStream newStream = new MemoryStream();
            documentPdf.Save(newStream);
            return newStream.ToArray();
        }

        /// <summary>
        /// Sets Flatten on every annotation of every page and saves. A page whose annotations throw
        /// is logged, sets AnnotationError and is left as is while the other pages continue. Used
        /// both on download and on export in PdfSave_Click.
        /// </summary>
        private byte[] FlattenPdf(byte[] data)
        {
            PdfLoadedDocument result = new PdfLoadedDocument(data);
            foreach (PdfLoadedPage page in result.Pages)
            {
                try
                {
                    foreach (PdfLoadedAnnotation annotation in page.Annotations)
                    {
                        // Fixes specific bugs, and makes them uneditable (which we can live with)
                        annotation.Flatten = true;
                    }
                }
                catch (Exception ex)
                {
                    AnnotationError = true;
                    Logger.Send(LogType.Error, ClientFactory.UserID,
                        $"*** Unable to Flatten PDF ***\n{ex.Message}");
                }
            }

            MemoryStream stream = new MemoryStream();
            result.Save(stream);
            return stream.ToArray();
        }

        #region Event Handlers

        private void RefreshPDF_Click(object sender, RoutedEventArgs e)
        {
            UnloadPDF();
            // Deleting the cache file makes DownloadNeeded return true at its first check, so
            // LoadPDF downloads and cleans the file again; UnloadPDF has already saved any
            // markups.
            var filename = Path.Combine(CoreUtils.GetPath(), $"{Document.Document.ID}.ffd");
            if (File.Exists(filename))
                File.Delete(filename);
            LoadPDF();
        }

        #region Drawing button icons


        /// <summary>
        /// Draws the 32x32 size button icon: TextSize in bold 12-point Arial centred in a 24x20
        /// area inside a 2-pixel grey 24x24 frame on white.
        /// </summary>
        private Bitmap SizeBitmap()
        {

            Bitmap result = new Bitmap(32, 32);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, 32, 32);

                string text = TextSize.ToString();
                Font font = new Font("Arial", 12, System.Drawing.FontStyle.Bold);
                var measure = g.MeasureString(text, font);

                StringFormat format = new StringFormat();
                format.Alignment = System.Drawing.StringAlignment.Center;
                format.LineAlignment = System.Drawing.StringAlignment.Center;

                g.DrawString(text, font, new SolidBrush(System.Drawing.Color.DimGray),
                    new System.Drawing.RectangleF(4, 6, 24, 20), format);

                System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.DimGray, 2);
                g.DrawRectangle(pen, 4, 4, 24, 24);
            }
            return result;
        }

        /// <summary>
        /// Draws the 32x32 colour button icon: a 24x24 square filled with LineColor and outlined in
        /// black on white.
        /// </summary>
        private Bitmap ColorBitmap()
        {
            Bitmap result = new Bitmap(32, 32);

            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(result))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.FillRectangle(new SolidBrush(System.Drawing.Color.White), 0, 0, 32, 32);

                SolidBrush fill = new SolidBrush(ColorTranslator.FromHtml(LineColor));
                g.FillRectangle(fill, 4, 4, 24, 24);
                System.Drawing.Pen pen = new System.Drawing.Pen(System.Drawing.Color.Black, 1);
                g.DrawRectangle(pen, 4, 4, 24, 24);
            }
            return result;
        }

        #endregion

        private void UpdateButtons(System.Windows.Controls.Image selected)
        {
            // The toolbar column is 44 wide only when a document is set, it is not superseded and
            // ButtonsVisible is true; otherwise width 0 hides every button, so superseded
            // documents cannot be marked up from here.
            PDFButtonStack.Width = Document != null && CoreUtils.IsEmpty(Document.Superceded) && ButtonsVisible
                ? new GridLength(44)
                : new GridLength(0);

            // Icons are re-rendered on each call so they follow LineColor and TextSize.
            PdfColorImage.Source = ColorBitmap().AsBitmapImage(32, 32, false);
            PdfSizeImage.Source = SizeBitmap().AsBitmapImage(32, 32, false);

            // The print button is collapsed here regardless of any flag.
            PdfPrint.Visibility = Visibility.Collapsed;
            PdfSave.Visibility = SaveAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfColor.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfSize.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfNone.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfInk.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfLine.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfRectangle.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfCircle.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PdfFreeText.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PDFOKStamp.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PDFWarningStamp.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;
            PDFErrorStamp.Visibility = EditAllowed ? Visibility.Visible : Visibility.Collapsed;

            // Each tool icon is recoloured: yellow for the one passed as selected, white for the
            // rest.
            ColorButton(PdfNoneImage, selected, "hand");
            ColorButton(PdfInkImage, selected, "pencil");
            ColorButton(PdfLineImage, selected, "ruler");
            ColorButton(PdfRectangleImage, selected, "square");
            ColorButton(PdfCircleImage, selected, "circle");
            ColorButton(PdfFreeTextImage, selected, "text-cursor-input");
            ColorButton(PdfOKImage, selected, "check-circle");
            ColorButton(PdfWarningImage, selected, "circle-alert");
            ColorButton(PdfErrorImage, selected, "circle-x");
        }

        private void ColorButton(System.Windows.Controls.Image button, System.Windows.Controls.Image selected,
            string source)
        {
#pragma warning disable CA1416
            Bitmap bitmap;
            // Loads the named SVG from the lucide resources; if it does not convert to a
            // BitmapImage, the button keeps its old image. Black strokes become yellow when this
            // button is selected and white otherwise.
            if (ImageUtils.SvgToBitmapImage("pack://application:,,,/PRS.Shared;component/Resources/lucide/" + source + ".svg") is BitmapImage imageSource)
                bitmap = imageSource.AsBitmap();
            else
                return;

            button.Source = (selected == button)
                ? bitmap.ChangeColor(System.Drawing.Color.Black, System.Drawing.Color.Yellow)
                    .AsBitmapImage(32, 32, false)
                : bitmap.ChangeColor(System.Drawing.Color.Black, System.Drawing.Color.White)
                    .AsBitmapImage(32, 32, false);
#pragma warning restore CA1416
        }

        private void ColorButton(System.Windows.Controls.Image button, System.Windows.Controls.Image selected,
            Bitmap bitmap)
        {
#pragma warning disable CA1416
            // Variant for an already drawn bitmap: white turns yellow when selected; otherwise the
            // bitmap is shown unchanged.
            button.Source = (selected == button)
                ? bitmap.ChangeColor(System.Drawing.Color.White, System.Drawing.Color.Yellow)
                    .AsBitmapImage(32, 32, false)
                : bitmap.AsBitmapImage(32, 32, false);
#pragma warning restore CA1416
        }

        private void PdfPrint_Click(object sender, RoutedEventArgs e)
        {
            // Print the document
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            // Print, save, zoom and the hand tool first return the viewer to the hand tool and
            // reset the highlighted icon, so no drawing mode stays active behind the action.
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            PdfViewer.PrinterSettings.ShowPrintStatusDialog = true;
            PdfViewer.PrinterSettings.PageSize = PdfViewerPrintSize.Fit;

            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                // Prints through the WPF dialog using the viewer's paginator; the second argument
                // is the print job description.
                dialog.PrintDocument(PdfViewer.PrintDocument.DocumentPaginator, "PRS Factory Floor Printout");
            }
        }

        private void PdfSave_Click(object sender, RoutedEventArgs e)
        {
            // Directly interface with PDF Viewer to save the annotated version
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            // The suggested name keeps the stored file name with a .pdf extension.
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = "PDF Files (*.pdf)|*.pdf",
                FileName = Path.ChangeExtension(Document.Document.FileName, ".pdf")
            };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                MemoryStream stream = new MemoryStream();
                // Exports the viewer's loaded document, which includes the watermark drawn at
                // load.
                PdfViewer.LoadedDocument.Save(stream);
                // Flattening reparses the saved bytes, and the exported file has its markup burned
                // in.
                byte[] data = stream.ToArray();
                data = FlattenPdf(data);
                string filename = dlg.FileName;
                File.WriteAllBytes(filename, data);

                // Opens the written file with the shell's default handler for .pdf.
                Process.Start(new ProcessStartInfo()
                {
                    Verb = "open",
                    WindowStyle = ProcessWindowStyle.Normal,
                    FileName = filename,
                    UseShellExecute = true
                });
            }
        }

        private void PdfZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zoom In
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            PdfViewer.IncreaseZoomCommand.Execute(null);
        }

        private void PdfZoomWidth_Click(object sender, RoutedEventArgs e)
        {
            // Fit Width
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            // FitWidth matches the zoom mode LoadPDF sets on load.
            PdfViewer.ZoomMode = ZoomMode.FitWidth;
        }

        private void PdfZoomPage_Click(object sender, RoutedEventArgs e)
        {
            // Fit Page
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            PdfViewer.ZoomMode = ZoomMode.FitPage;
        }

        private void PdfZoomOut_Click(object sender, RoutedEventArgs e)
        {
            // Zoom Out
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);

            PdfViewer.DecreaseZoomCommand.Execute(null);
        }

        private void PdfColor_Click(object sender, RoutedEventArgs e)
        {
            // Colors
            System.Drawing.Color currentColor = ColorTranslator.FromHtml(LineColor);
            // LineColor is replaced and hosts are notified only when the colour dialog confirms
            // the edit.
            if (ObmeLor.WPF.ColorEdit.Execute("Edit Color", ref currentColor))
            {
                // Stored as an HTML colour string so both ColorTranslator and the WPF
                // ColorConverter can parse it later.
                LineColor = ColorTranslator.ToHtml(currentColor);
                PdfColorImage.Source = ColorBitmap().AsBitmapImage(false);
                PDFSettingsChanged?.Invoke(this, LineColor, TextSize);
            }
        }

        private void PdfSize_Click(object sender, RoutedEventArgs e)
        {
            int editTextSize = TextSize;
            // Accepts 4 to 96. This only updates the icon; the viewer receives the size when the
            // free text tool is next selected, and PDFSettingsChanged is not raised.
            if (ObmeLor.WPF.NumberEdit.Execute("Edit Font Size", 4, 96, ref editTextSize))
            {
                TextSize = editTextSize;
                PdfSizeImage.Source = SizeBitmap().AsBitmapImage(false);
            }
        }

        private void PdfNone_Click(object sender, RoutedEventArgs e)
        {
            // None!
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.None;
            PdfViewer.CursorMode = PdfViewerCursorMode.HandTool;
            UpdateButtons(PdfNoneImage);
        }

        /// <summary>
        /// The drawing tools copy LineColor into the viewer's settings when selected, so a colour
        /// changed afterwards applies only once the tool is chosen again.
        /// </summary>
        private void PdfInk_Click(object sender, RoutedEventArgs e)
        {
            // Ink
            PdfViewer.InkAnnotationSettings.InkColor = ((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(LineColor)));
            PdfViewer.CursorMode = PdfViewerCursorMode.SelectTool;
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.Inkannotation;
            UpdateButtons(PdfInkImage);
        }

        private void PdfLine_Click(object sender, RoutedEventArgs e)
        {
            // With no colour set, the line tool is not activated.
            if (LineColor == null) return;
            PdfViewer.LineAnnotationSettings.LineColor = ((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(LineColor)));
            PdfViewer.CursorMode = PdfViewerCursorMode.SelectTool;
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.Lineannotation;
            UpdateButtons(PdfLineImage);
        }

        private void PdfRectangle_Click(object sender, RoutedEventArgs e)
        {
            PdfViewer.RectangleAnnotationSettings.RectangleColor =
                ((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(LineColor)));
            PdfViewer.CursorMode = PdfViewerCursorMode.SelectTool;
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.Rectangleannotation;
            UpdateButtons(PdfRectangleImage);
        }

        private void PdfCircle_Click(object sender, RoutedEventArgs e)
        {
            PdfViewer.CircleAnnotationSettings.CircleColor = ((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(LineColor)));
            PdfViewer.CursorMode = PdfViewerCursorMode.SelectTool;
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.Circleannotation;
            UpdateButtons(PdfCircleImage);
        }

        private void PdfFreeText_Click(object sender, RoutedEventArgs e)
        {
            // Both font size and colour are copied at selection time.
            PdfViewer.FreeTextAnnotationSettings.FontSize = TextSize;
            PdfViewer.FreeTextAnnotationSettings.FontColor = ((System.Windows.Media.Color)(System.Windows.Media.ColorConverter.ConvertFromString(LineColor)));
            PdfViewer.CursorMode = PdfViewerCursorMode.SelectTool;
            PdfViewer.AnnotationMode = PdfDocumentView.PdfViewerAnnotationMode.Freetextannotation;
            UpdateButtons(PdfFreeTextImage);
        }

        private void PdfOKStamp_Click(object sender, RoutedEventArgs e)
        {
        }

        private void PdfWarningStamp_Click(object sender, RoutedEventArgs e)
        {

        }

        private void PdfErrorStamp_Click(object sender, RoutedEventArgs e)
        {

        }

        private void PDFBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The viewer is sized explicitly to the border's actual size on every resize.
            PdfViewer.Width = PDFBorder.ActualWidth;
            PdfViewer.Height = PDFBorder.ActualHeight;
        }
        #endregion


    }
}
