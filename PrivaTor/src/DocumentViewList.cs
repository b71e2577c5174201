/*
 * A WPF control that shows every page of a set of documents as one vertical, zoomable list of
 * images. It also lets the user OCR a dragged rectangle, rotate a page, or open a document's pages
 * in separate windows. Setting Documents calls UpdateViewList, which fetches the records on a
 * background task through abstract hooks, renders PDFs, images and text into ImageSources, and
 * fills both ViewDocuments and the bound ViewList in the same order. Menu and mouse handlers find
 * the clicked page by its ImageSource reference in ViewDocuments. OCR depends on a shared static
 * processor that exists only when a Tesseract folder sits beside the assembly.
 */
using Syncfusion.OCRProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.WPF;
using ObmeLor.Wpf;

using Syncfusion.Pdf;
using Syncfusion.Pdf.Parsing;

using PRS.Shared;
using PrivaTor.Panels.DataEntry;
using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Security.Policy;
using System.Windows.Media.Effects;
using System.Xml.Linq;
using Bitmap = System.Drawing.Bitmap;
using Color = System.Drawing.Color;
using Graphics = System.Drawing.Graphics;
using RectangleF = System.Drawing.RectangleF;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using Lucide = PRS.Shared.Lucide;

namespace PrivaTor
{
    /// <summary>
    /// Subclasses decide how a TDocument maps to a change-detection ID and to the ID of its stored
    /// Document record, how that record is fetched, and what file name it gets.
    /// </summary>
    public abstract class DocumentViewList<TDocument> : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Defaults to true; the change callback also raises PropertyChanged with the property's
        /// name.
        /// </summary>
        public static readonly DependencyProperty CanRotateImageProperty = DependencyProperty.Register(nameof(CanRotateImage), typeof(bool), typeof(DocumentViewList<TDocument>), new PropertyMetadata(true, CanRotateImage_Changed));
        /// <summary>
        /// Static, so one processor is shared by every instance of the same closed
        /// DocumentViewList&lt;TDocument&gt; type; it stays null when no Tesseract folder is found,
        /// and every drag handler then returns early.
        /// </summary>
        private static Syncfusion.OCRProcessor.OCRProcessor processor = null;
        /// <summary>
        /// Pairs one rendered page with the TDocument it came from and its 1-based page number
        /// within that TDocument; lookups match on the ImageSource reference.
        /// </summary>
        private class ViewDocument
        {
            public ImageSource Image { get; set; }
            public TDocument Document { get; set; }
            public int PageNumber { get; set; }
            public ViewDocument(ImageSource image, TDocument document, int page) { Image = image; Document = document; PageNumber = page; }
        }

        public DocumentViewList()
        {
            // The OCR data folder is expected next to the executing assembly; without it the whole
            // OCR setup is skipped.
            var tessDataPath = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "Tesseract");
            if(Directory.Exists(tessDataPath))
            {
                if (processor is null)
                {
                    processor = new OCRProcessor(tessDataPath);
                }
                // These settings are reapplied to the shared processor each time a control is
                // constructed, even when the processor already existed.
                processor.Settings.Language = "eng";
                processor.Settings.PageSegment = PageSegMode.SparseText;
                // An optional Unicode font in the same folder is loaded at size 8; a failure to
                // read it is logged and construction carries on.
                var unicodeFontPath = Path.Combine(tessDataPath, "ARIALUNI.ttf");
                if (File.Exists(unicodeFontPath))
                {
                    try
                    {
                        using (var stream = new FileStream(unicodeFontPath, FileMode.Open, FileAccess.Read))
                        {
                            processor.UnicodeFont = new Syncfusion.Pdf.Graphics.PdfTrueTypeFont(stream, 8);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Send(LogType.Error, "", "Unable to Load ARIALUNI.TTF: " + ex.Message + "\n" + ex.StackTrace);
                    }
                }
            }

            var border = new Border
            {
                BorderBrush = Colors.Gray.ToBrush(),
                Background = Colors.DimGray.ToBrush(),
            };
            ZoomPanel = new ObmeLor.WPF.ZoomPanel();
            
            var listBox = new ItemsControl();
            listBox.ItemsSource = ViewList;
            listBox.Margin = new Thickness(10);
            FrameworkElementFactory factory = new FrameworkElementFactory(typeof(StackPanel));
            factory.SetValue(StackPanel.OrientationProperty, Orientation.Vertical);
            listBox.ItemsPanel = new ItemsPanelTemplate(factory);
            listBox.ContextMenu = new ContextMenu();
            // Visible only while CanExplode is true; clicking calls Explode_Click, which raises
            // the Explode event.
            listBox.ContextMenu.AddItem("Regroup Pages", null, Explode_Click).Bind(UIElement.VisibilityProperty, this, x => x.CanExplode, new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed));
            var viewImage = new MenuItem { Header = "View Image" };
            viewImage.ToolTip = "Show this image in a separate window.";
            // Tag is bound to the current data context, which for a menu opened on a page image is
            // that page's ImageSource; the click handlers read it back from Tag.
            viewImage.Bind<ImageSource, ImageSource>(FrameworkElement.TagProperty, x => x, DataMode: BindingMode.OneWay);
            viewImage.Click += ViewImage_Click;
            listBox.ContextMenu.Items.Add(viewImage);
            
            var rotateDocument = new MenuItem { Header = "Rotate Document" };
            rotateDocument.ToolTip = "Rotate this document 90° clockwise";
            rotateDocument.Bind<ImageSource, ImageSource>(FrameworkElement.TagProperty, x => x, DataMode: BindingMode.OneWay);
            // The rotate item's enabled state follows CanRotateImage on this control.
            rotateDocument.SetBinding(UIElement.IsEnabledProperty, new Binding(nameof(CanRotateImage)) { Source = this });
            rotateDocument.Click += RotateImage_Click;
            listBox.ContextMenu.Items.Add(rotateDocument);
            
            listBox.ContextMenu.AddSeparator();
            // Also hidden unless CanExplode; clicking calls ExplodeAll_Click, which raises
            // ExplodeAll.
            listBox.ContextMenu.AddItem("Explode All Pages", Lucide.circle_alert, ExplodeAll_Click).Bind(UIElement.VisibilityProperty, this, x => x.CanExplode, new ObmeLor.WPF.BooleanToVisibilityConverter(Visibility.Visible, Visibility.Collapsed));

            // Each page is a Grid holding the Image and a translucent red overlay that marks the
            // OCR selection.
            listBox.ItemTemplate = TemplateGenerator.CreateDataTemplate(() =>
            {
                var grid = new Grid();
                // Per-item drag state: null means no selection is in progress for this page.
                Point? dragStartPoint = null;
                // The overlay fills the grid cell and is positioned by its Margin, so changing the
                // margins moves and resizes the selection box.
                var dragObject = new Border { BorderThickness = new Thickness(0.75), BorderBrush = Brushes.Firebrick, Background = new SolidColorBrush(Colors.Red) { Opacity = 0.2 }, Visibility = Visibility.Collapsed };
                var dragMenu = new ContextMenu();
                // Closing the OCR result menu, by any means, ends the selection and hides the
                // overlay.
                dragMenu.Closed += (s,e) =>
                {
                    Logger.Send(LogType.Message, "", "DragMenu Closed");
                    dragStartPoint = null;
                    dragObject.Visibility = Visibility.Collapsed;
                };

                var img = new Image();
                img.Bind<ImageSource, ImageSource>(Image.SourceProperty, x => x, DataMode: BindingMode.OneWay);
                img.Margin = new Thickness(0, 0, 0, 5);
                img.ContextMenu = listBox.ContextMenu;

                img.PreviewMouseLeftButtonDown += (sender, args) =>
                {
                    if (sender is not Image image)
                        return;
                    // A double-click opens the page in its own window and marks the event handled;
                    // the drag checks below still run afterwards.
                    if (args.ClickCount >= 2) // Double-Click
                    {
                        OpenImageWindow(image.Source);
                        args.Handled = true;
                    }

                    // A new selection starts only when OCR is available, no selection is active,
                    // and the result menu is closed.
                    if (processor is null || dragStartPoint is not null || dragMenu.IsOpen)
                        return;

                    Logger.Send(LogType.Message, "", $"Starting Drag - {sender.GetType()}");

                    dragStartPoint = args.GetPosition(img);
                    Logger.Send(LogType.Message, "", $"Setting DragObject to be visible");
                    dragObject.Visibility = Visibility.Visible;
                    Logger.Send(LogType.Message, "", $"Set DragObject to be visible");
                    // The margins give a zero-size box at the click point; for a 200x100 image
                    // clicked at (50,20) they are left 50, top 20, right 150, bottom 80.
                    dragObject.Margin = new Thickness(dragStartPoint.Value.X, dragStartPoint.Value.Y, img.ActualWidth - dragStartPoint.Value.X, img.ActualHeight - dragStartPoint.Value.Y);
                };

                img.PreviewMouseMove += (sender, args) =>
                {
                    if (processor is null || dragStartPoint is null || dragMenu.IsOpen)
                        return;

                    Logger.Send(LogType.Message, "", "MouseMove with DragObject set");
                    var pos = args.GetPosition(img);
                    // The corners are normalised so dragging up or left also works; starting at
                    // (50,20) and moving to (30,60) gives left 30, top 20, right 50, bottom 60.
                    var top = Math.Min(pos.Y, dragStartPoint.Value.Y);
                    var left = Math.Min(pos.X, dragStartPoint.Value.X);
                    var bottom = Math.Max(pos.Y, dragStartPoint.Value.Y);
                    var right = Math.Max(pos.X, dragStartPoint.Value.X);
                    Logger.Send(LogType.Message, "", $"Drag Rectangle is {left},{top} -> {right},{bottom}");
                    // Each side is inset by one unit, so with a width of 200 those values become
                    // margins 31, 21, 151 and height-59.
                    dragObject.Margin = new Thickness(left + 1, top + 1, img.ActualWidth - right + 1, img.ActualHeight - bottom + 1);
                };

                img.PreviewMouseLeftButtonUp += (sender, args) =>
                {
                    if (processor is null)
                        return;

                    Logger.Send(LogType.Message, "", "Hiding DragObject");
                    if (dragStartPoint is null)
                        return;
                    Logger.Send(LogType.Message, "", "Ending Drag");

                    if (sender is not Image image) return;
                    if (image.Source is not BitmapSource bitmap) return;

                    // The overlay margins are turned back into a crop rectangle on the bitmap.
                    // With the margins above, the width is 200+0.75-(31+151), which is 18.75, and
                    // X is 30.25.
                    var rect = new RectangleF((float)dragObject.Margin.Left - 0.75f, (float)dragObject.Margin.Top - 0.75f,
                        (float)(img.ActualWidth + 0.75 - (dragObject.Margin.Left + dragObject.Margin.Right)),
                        (float)(img.ActualHeight + 0.75 - (dragObject.Margin.Top + dragObject.Margin.Bottom)));

                    // A selection under 5 units in either direction counts as a plain click and is
                    // discarded.
                    if (rect.Width < 5 || rect.Height < 5)
                    {
                        dragStartPoint = null;
                        dragObject.Visibility = Visibility.Collapsed;
                        return;
                    }

                    var source = ImageUtils.BitmapSourceToBitmap(bitmap);
                    var bmp = source.Clone(rect, source.PixelFormat);
                    // The crop is enlarged tenfold, made grey and thresholded to black and white
                    // before recognition.
                    bmp = Resize(bmp, bmp.Width * 10, bmp.Height * 10);
                    bmp = SetGrayscale(bmp);
                    bmp = RemoveNoise(bmp);
                    // A copy of the prepared bitmap is written as ocr.bmp in the
                    // CoreUtils.GetPath() folder, the same path passed to PerformOCR.
                    bmp.Save(Path.Combine(CoreUtils.GetPath(), "ocr.bmp"));
                    var res = processor.PerformOCR(bmp, CoreUtils.GetPath()).Trim();

                    // If no text is recognised, the selection is dropped without showing a menu.
                    if (string.IsNullOrWhiteSpace(res))
                    {
                        dragStartPoint = null;
                        dragObject.Visibility = Visibility.Collapsed;
                        return;
                    }
                    // The menu is rebuilt for each selection; subscribers to OCRContextMenuOpening
                    // add their own items through the event arguments.
                    dragMenu.Items.Clear();
                    OCRContextMenuOpening?.Invoke(this, new DocumentOCRContextMenuArgs(dragMenu, res));

                    // With no subscriber items there is nothing to offer, so no menu is shown and
                    // the selection is reset.
                    if (dragMenu.Items.Count == 0)
                    {
                        dragStartPoint = null;
                        dragObject.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // The recognised text heads the menu as a disabled item, followed by a
                    // separator above the subscribers' items.
                    dragMenu.Items.Insert(0, new MenuItem
                    {
                        Header = res,
                        IsEnabled = false,
                    });
                    dragMenu.Items.Insert(1, new Separator());
                    dragMenu.IsOpen = true;
                };

                img.MouseUp += (sender, args) =>
                {
                    Logger.Send(LogType.Message, "", "MouseUp");
                };


                grid.Children.Add(img);
                grid.Children.Add(dragObject);

                return grid;
            });
            ZoomPanel.Content = listBox;
            border.Child = ZoomPanel;
            Content = border;

            // ViewList is changed from the background loading task under _viewListLock, and this
            // registration makes WPF take the same lock when it reads the collection.
            BindingOperations.EnableCollectionSynchronization(ViewList, _viewListLock);
        }

        public event DocumentOCRContextMenuOpeningEvent OCRContextMenuOpening;

        private ObmeLor.WPF.ZoomPanel ZoomPanel;

        /// <summary>
        /// The setter goes through UpdateViewList without force, so a list with the same IDs leaves
        /// the view as it is.
        /// </summary>
        public IList<TDocument> Documents
        {
            get => _documents;
            set => UpdateViewList(value);
        }

        private IList<TDocument> _documents = new List<TDocument>();

        /// <summary>
        /// Kept in the same order as ViewList, one entry per rendered page, so an image from the
        /// view can be traced back to its document and page.
        /// </summary>
        private List<ViewDocument> ViewDocuments { get; } = new();

        private readonly object _viewListLock = new object();

        public ObservableCollection<ImageSource> ViewList { get; init; } = new();

        private bool _canExplode = false;
        /// <summary>
        /// Setting the value raises PropertyChanged so that the bindings on the two explode menu
        /// items update their visibility.
        /// </summary>
        public bool CanExplode { get => _canExplode; set => SetCanExplode(value); }
        private void SetCanExplode(bool can)
        {
            _canExplode = can;
            DoPropertyChanged(nameof(CanExplode));
        }

        public void UpdateViewList(IList<TDocument> documents, bool force = false)
        {
            // The reload is skipped when the counts match and every new item's GetID equals some
            // old item's ID. Old {A,B} and new {B,A} is skipped, new {A,C} reloads, and old {A,B}
            // with new {A,A} is also skipped.
            if (!force && documents.Count == _documents.Count && !documents.Any(x => _documents.All(y => GetID(x) != GetID(y))))
                return;
            _documents = documents;

            // The view is emptied at once on the calling thread, and an empty list stops here.
            ViewList.Clear();
            ViewDocuments.Clear();
            if (_documents.Count == 0)
                return;

            // On a worker thread, each distinct Document ID is fetched once, given its file name
            // by the subclass, and rendered; the local named Documents holds Document records and
            // shadows the TDocument property.
            Task.Run(() =>
            {
                var Documents = LoadDocuments(this.Documents.Select(GetDocumentID).Distinct());
                foreach(var doc in Documents) doc.FileName = GetDocumentFileName(this.Documents, doc);
                LoadDocuments(Documents);

            }).ContinueWith(task =>
            {
                // The continuation runs on the captured UI context, so any loading failure is
                // reported there.
                if (task.Exception != null)
                {
                    MessageWindow.ShowError("An error occurred while loading the documents", task.Exception, "Error", true);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Rendering is done in two passes: pages are first grouped by Document.ID, then laid out
        /// in the order of the TDocument list.
        /// </summary>
        private void LoadDocuments(IEnumerable<Document> documents)
        {
            var imageDict = new Dictionary<Guid, List<ImageSource>>();
            // Records with null or empty data produce no pages.
            foreach (var document in documents.Where(x => x.Data is { } && x.Data.Any()))
            {
                List<byte[]> images;
                var imageSources = new List<ImageSource>();
                // The extension picks the renderer. PDFs go straight to JPEG ImageSources, common
                // image types are decoded as they are, and anything else is read as UTF-8 text and
                // rendered to images.
                var ext = Path.GetExtension(document.FileName).ToLower();
                if (ext == ".pdf")
                {
                    images = new List<byte[]>();

                    try
                    {
                        imageSources = ImageUtils.RenderPDFToImageSources(document.Data, ImageUtils.ImageEncoding.JPEG);
                    }
                    catch (Exception ex)
                    {
                        // A PDF that fails to render shows a message box and contributes no pages.
                        MessageBox.Show("Cannot load document '" + document.FileName + "': " + ex.Message);
                    }
                }
                else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
                {
                    images = new List<byte[]> { document.Data };
                }
                else
                {
                    images = ImageUtils.RenderTextFileToImages(Encoding.UTF8.GetString(document.Data));
                }

                // Each image is decoded on its own. A failure is reported through the Dispatcher
                // and that page is dropped.
                imageSources.AddRange(images.Select(x =>
                {
                    try
                    {
                        return ImageUtils.LoadImage(x);
                    }
                    catch (Exception ex)
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            MessageWindow.ShowError("Cannot load document '" + document.FileName, ex, "Error", true);
                        });
                    }

                    return null;
                }).Where(x => x != null).Cast<ImageSource>());

                foreach (var imageSource in imageSources)
                {
                    if (!imageDict.TryGetValue(document.ID, out var list))
                    {
                        list = new List<ImageSource>();
                        imageDict[document.ID] = list;
                    }

                    list.Add(imageSource);
                }
            }

            ViewDocuments.Clear();
            var maxWidth = 0d;
            // Pages are placed per TDocument, so a record shared by two TDocuments appears twice,
            // and numbering restarts at 1 for each. The widest page is recorded for the zoom.
            foreach (var document in Documents)
            {
                if (imageDict.TryGetValue(GetDocumentID(document), out var list))
                {
                    var pageNumber = 1;
                    foreach (var image in list)
                    {
                        maxWidth = Math.Max(maxWidth, image.Width);
                        ViewDocuments.Add(new ViewDocument(image, document, pageNumber));
                        pageNumber++;
                    }
                }
            }

            // ViewList is rebuilt under the lock that was registered for collection
            // synchronisation.
            lock (_viewListLock)
            {
                ViewList.Clear();
                foreach (var document in ViewDocuments)
                {
                    ViewList.Add(document.Image);
                }

                if (maxWidth != 0d)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The zoom is set so that the widest page fills about 91% of the panel. A
                        // panel 1000 wide and a widest page of 800 give 1000/880, about 1.14, with
                        // the minimum scale at half that.
                        ZoomPanel.Scale = ZoomPanel.ActualWidth / (maxWidth * 1.1);
                        ZoomPanel.MinScale = ZoomPanel.Scale / 2;
                    });
                }
            }
        }   

        /// <summary>
        /// Used only to decide in UpdateViewList whether the incoming list differs from the current
        /// one.
        /// </summary>
        protected abstract Guid GetID(TDocument document);

        public bool CanRotateImage
        {
            get => (bool)GetValue(CanRotateImageProperty);
            set => SetValue(CanRotateImageProperty, value);
        }

        private static void CanRotateImage_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not DocumentViewList<TDocument> documentViewList)
                return;
            documentViewList.DoPropertyChanged(e.Property.Name);
        }

        /// <summary>
        /// Maps a TDocument to the ID of the Document record that holds its file data; the fetch,
        /// the page grouping and the window lookups all key on this value.
        /// </summary>
        protected abstract Guid GetDocumentID(TDocument document);

        /// <summary>
        /// The returned name fills Document.FileName, whose extension later chooses how the data is
        /// rendered or rotated.
        /// </summary>
        protected abstract string GetDocumentFileName(IEnumerable<TDocument> documents, Document document);

        protected abstract IEnumerable<Document> LoadDocuments(IEnumerable<Guid> ids);

        /// <summary>
        /// Rotates 90° clockwise by replacing doc.Data; pageNumber is 1-based and only matters for
        /// a multi-page PDF when the user picks a single page.
        /// </summary>
        private void RotateDocument(Document doc, int pageNumber)
        {
            var ext = Path.GetExtension(doc.FileName).ToLower();
            if (ext == ".pdf")
            {
                var pdf = new PdfLoadedDocument(doc.Data);

                // The user is asked about rotating every page only when the PDF has more than one
                // page.
                var rotateAll = PDFExtensions.PageCount(pdf) > 1;
                if (rotateAll)
                {
                    rotateAll = MessageWindow.New()
                            .Message("Do you want to rotate all pages in this PDF?")
                            .Title("Rotate all?")
                            .AddYesButton("All pages")
                            .AddNoButton("Just this page")
                            .Display()
                            .Result == MessageWindowResult.Yes;
                }

                if (rotateAll)
                {
                    foreach (var page in pdf.GetPages())
                    {
                        var rotation = (int)page.Rotation;
                        // The rotation enum is stepped through its four quarter turns, so a page
                        // at 270° (value 3) wraps round to 0°.
                        rotation = (rotation + 1) % 4;
                        page.Rotation = (PdfPageRotateAngle)rotation;
                    }
                }
                else if (pageNumber <= PDFExtensions.PageCount(pdf))
                {
                    var page = PDFExtensions.GetPage(pdf, pageNumber - 1);
                    var rotation = (int)page.Rotation;
                    rotation = (rotation + 1) % 4;
                    page.Rotation = (PdfPageRotateAngle)rotation;
                }

                doc.Data = PDFExtensions.SaveToBytes(pdf);
            }
            else if (ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".bmp")
            {
                using var stream = new MemoryStream(doc.Data);

                var image = System.Drawing.Image.FromStream(stream);
                image.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);

                using var output = new MemoryStream();
                // The rotated image is re-encoded in the format its extension names; .bmp falls
                // through to the Bmp default.
                image.Save(output, ext switch
                {
                    ".jpg" or ".jpeg" => System.Drawing.Imaging.ImageFormat.Jpeg,
                    ".png" => System.Drawing.Imaging.ImageFormat.Png,
                    _ => System.Drawing.Imaging.ImageFormat.Bmp
                });
                doc.Data = output.ToArray();
            }
            else
            {
                using var stream = new MemoryStream(doc.Data);

                // Other types are rendered to a PDF and every page is turned; doc.Data then holds
                // the PDF bytes while FileName keeps its original extension.
                var pdf = DataEntryReGroupWindow.RenderToPDF(doc.FileName, stream);
                foreach (var page in pdf.GetPages())
                {
                    var rotation = (int)page.Rotation;
                    rotation = (rotation + 1) % 4;
                    page.Rotation = (PdfPageRotateAngle)rotation;
                }

                doc.Data = PDFExtensions.SaveToBytes(pdf);
            }
        }

        /// <summary>
        /// Draws the whole source into a new bitmap of the given size with bicubic interpolation;
        /// the source bitmap is left untouched.
        /// </summary>
        public Bitmap Resize(Bitmap bmp, int newWidth, int newHeight)
        {
            Bitmap bmap = new Bitmap(newWidth, newHeight);

            using (Graphics g = Graphics.FromImage(bmap))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                g.DrawImage(bmp, 0, 0, newWidth, newHeight);

            }

            return bmap;
        }

        /// <summary>
        /// Works on a clone and returns a further clone. Each pixel gets the weighted luminance
        /// 0.299R+0.587G+0.114B, so pure red (255,0,0) becomes 76.
        /// </summary>
        public Bitmap SetGrayscale(Bitmap img)
        {
            Bitmap bmap = (Bitmap)img.Clone();
            Color c;

            for (int i = 0; i < bmap.Width; i++)
            {
                for (int j = 0; j < bmap.Height; j++)
                {
                    c = bmap.GetPixel(i, j);

                    byte gray = (byte)(.299 * c.R + .587 * c.G + .114 * c.B);


                    bmap.SetPixel(i, j, Color.FromArgb(gray, gray, gray));
                }
            }
            return (Bitmap)bmap.Clone();
        }

        /// <summary>
        /// Changes the bitmap in place. A pixel with all channels below 162 turns black and one
        /// with all above turns white; mixed pixels, or grey exactly at 162, are left as they are.
        /// </summary>
        public Bitmap RemoveNoise(Bitmap bmap)
        {
            for (int x = 0; x < bmap.Width; x++)
            {
                for (int y = 0; y < bmap.Height; ++y)
                {
                    var pixel = bmap.GetPixel(x, y);
                    if (pixel.R < 162 && pixel.G < 162 && pixel.B < 162)
                    {
                        bmap.SetPixel(x, y, Color.Black);
                    }
                    else if (pixel.R > 162 && pixel.G > 162 && pixel.B > 162)
                        bmap.SetPixel(x, y, Color.White);
                }
            }
            return bmap;

        }

        /// <summary>
        /// Finds the clicked page, fetches a fresh copy of its Document by ID, rotates it and saves
        /// it, then raises UpdateDocument with the old TDocument and the changed record; ViewList
        /// itself is not touched here.
        /// </summary>
        private void RotateImage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem contextMenuItem) return;
            if (contextMenuItem.Tag is not ImageSource image) return;

            var viewDocument = ViewDocuments.FirstOrDefault(x => x.Image == image);
            if (viewDocument is null)
            {
                MessageWindow.ShowError("An error occurred", "Document does not exist in ViewDocuments list");
                return;
            }
                
            // This fetch sits outside the try, and First throws if the loader returns no record.
            Document document = LoadDocuments(CoreUtils.One(GetDocumentID(viewDocument.Document))).First();
            try
            {
                RotateDocument(document, viewDocument.PageNumber);
            }
            catch (Exception ex)
            {
                MessageWindow.ShowError("Something went wrong while trying to rotate this document.", ex);
                return;
            }

            // The save happens only after the rotation succeeds, and it carries the note "Rotated
            // by user.".
            Client.Save(document, "Rotated by user.");

            UpdateDocument?.Invoke(viewDocument.Document, document);
        }


        public event Action<TDocument, Document> UpdateDocument;
        

        /// <summary>
        /// Opens the page whose image the shared context menu was opened on, using the Tag bound to
        /// that image.
        /// </summary>
        private void ViewImage_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem contextMenuItem) return;

            if (contextMenuItem.Tag is not ImageSource image) return;
            OpenImageWindow(image);
        }

        public event Action Explode;
        private void ExplodeAll_Click()
        {
            ExplodeAll?.Invoke();
        }

        public event Action ExplodeAll;
        private void Explode_Click()
        {
            Explode?.Invoke();
        }

        /// <summary>
        /// Tracks the image windows that are open; each window's Closed event removes it again.
        /// </summary>
        private readonly List<DataEntryDocumentWindow> OpenWindows = new();
        public void CloseImageWindows()
        {
            // Each window is taken out of the list before it is closed, so the Closed handler's
            // Remove finds nothing left to do.
            while (OpenWindows.Count > 0)
            {
                var window = OpenWindows.Last();
                OpenWindows.RemoveAt(OpenWindows.Count-1);
                window.Close();
            }
        }

        private void OpenImageWindow(ImageSource image)
        {
            // If a window already shows this image, it is brought to the front instead of opening
            // another.
            var viewWindow = OpenWindows.FirstOrDefault(x => x.Images.Contains(image));
            if (viewWindow is not null)
            {
                viewWindow.Activate();
                return;
            }

            // The window gets every page with the same Document ID, in view order. First throws if
            // the image is no longer in ViewDocuments.
            var docID = GetDocumentID(ViewDocuments.First(x => x.Image == image).Document);
            var documents = ViewDocuments.Where(x => GetDocumentID(x.Document) == docID);

            viewWindow = new DataEntryDocumentWindow();
            viewWindow.Topmost = true;
            foreach (var doc in documents)
            {
                viewWindow.Images.Add(doc.Image);
            }

            OpenWindows.Add(viewWindow);
            viewWindow.Closed += OpenWindow_Closed;
            viewWindow.Show();
        }

        private void OpenWindow_Closed(object sender, EventArgs e)
        {
            if (sender is not DataEntryDocumentWindow window)
                return;
            OpenWindows.Remove(window);
        }


        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        protected void DoPropertyChanged([CallerMemberName] string propertyName = "") => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
