/*
 * Lets the user gather loose pages, passed in or dropped as files, into named documents, each
 * tagged with the chosen tag. Pages holds the pages not yet grouped and Groups holds the finished
 * DocumentGroup objects. ReloadPages rebuilds the thumbnail panel from Pages, so each change to
 * Pages is followed either by that call (ungroup, drop) or by removing the matching controls
 * directly (grouping). Dropped files are rendered to PDF by trying the PDF, image and text readers
 * in an order set by the file extension, then split into one Page per page index. OK will not
 * close the window while pages remain ungrouped unless the user agrees to combine them into one
 * last group.
 */
namespace PrivaTor
{

    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using Selnoto.Classes;
    using ObmeLor.Core;
    using ObmeLor.WPF;
    using ObmeLor.Wpf;
    using PrivaTor.Panels.DataEntry;
    using Syncfusion.Pdf;
    using Syncfusion.Pdf.Graphics;
    using Syncfusion.Pdf.Parsing;

    public partial class DataEntryReGroupWindow : Window
    {
        /// <summary>
        /// Holds the pages not yet in a group. The constructor stores the caller's list itself, so
        /// grouping, ungrouping and dropping all change that same list.
        /// </summary>
        public List<Page> Pages { get; set; }
        /// <summary>
        /// Holds the finished groups. GroupList is bound to it only from the first Group or Ungroup
        /// click onward.
        /// </summary>
        public ObservableCollection<DocumentGroup> Groups { get; set; }

        /// <summary>
        /// Null when no tag is picked, in which case new groups get Guid.Empty as their tag ID.
        /// </summary>
        private DataEntryTag SelectedTag => TagBox.SelectedItem as DataEntryTag;

        /// <summary>
        /// One page of a loaded PDF, identified by its index. Pages made by SplitIntoPages share a
        /// single Pdf instance, and Thumbnail stays null until ReloadPages renders it.
        /// </summary>
        public class Page
        {
            public string                FileName  { get; set; }
            public PdfLoadedDocument     Pdf       { get; set; }
            public int                   PageIndex { get; set; }
            public System.Windows.Media.Imaging.BitmapImage Thumbnail {get; set; }

            public Page(string fileName, PdfLoadedDocument pdf, int pageIndex)
            {
                FileName = fileName;
                Pdf = pdf;
                PageIndex = pageIndex;
            }
        }

        /// <summary>
        /// The name box is seeded with the file name under a .pdf extension, so "scan.tif" becomes
        /// "scan.pdf". A tag is preselected only if its ID matches one of the visible tags;
        /// otherwise no tag is selected.
        /// </summary>
        public DataEntryReGroupWindow(List<Page> pages, string filename, Guid tagID)
        {
            InitializeComponent();
            Groups = new ObservableCollection<DocumentGroup>();
            GroupName.Text = Path.ChangeExtension(filename, ".pdf");
            Pages = pages;

            ReloadPages();

            var tagList = DataEntryGrid.GetVisibleTagList();
            TagBox.ItemsSource = tagList;

            if(tagID != Guid.Empty)
                TagBox.SelectedItem = tagList.FirstOrDefault(x => x.ID == tagID);

            TagBox.DisplayMemberPath = "Name";
        }

        private void ReloadPages()
        {
            // Clearing the panel drops every old control along with its OnSelected handler, so
            // nothing is subscribed twice after a rebuild.
            Documents.Children.Clear();

            foreach(var page in Pages)
            {
                // Each page is rendered only once, and the cached bitmap is reused on every later
                // reload.
                if(page.Thumbnail is null) 
                    page.Thumbnail = page.Pdf.AsLoadedDocument().ExportAsImage(page.PageIndex).AsBitmapImage(false);

                var width = page.Thumbnail.Width;
                var height = page.Thumbnail.Height;
                // Scales the thumbnail to fit a 300 by 300 box while keeping its shape. For
                // example, 1000x400 gives a ratio of 2.5; the height check sets it to 300x750,
                // then the width check sets it to 120x300.
                var aspectRatio = width / height;

                if(height > 300)
                {
                    height = 300;
                    width = aspectRatio * height;
                }

                if(width > 300)
                {
                    width = 300;
                    height = width / aspectRatio;
                }

                // Only Height is set on the control.
                var docPage = new DocumentPage(page) { Height = height, Margin = new Thickness(5) };
                docPage.OnSelected += DocPage_OnSelected;

                Documents.Children.Add(docPage);
            }
            
        }

        private void DocPage_OnSelected(DocumentPage page, bool selected)
        {
            // The Group button is enabled while at least one page is selected.
            Group.IsEnabled = Documents.Children.Cast<DocumentPage>().Any(x => x.Selected);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // When pages remain and the name box is blank, the click is refused. Otherwise the
            // user is asked whether to put all remaining pages into one group under that name.
            if (Pages.Any())
            {
                if (string.IsNullOrWhiteSpace(GroupName.Text))
                {
                    System.Windows.MessageBox.Show("You still have ungrouped pages. Please group them into a document and try again.");
                    return;
                }

                var fileName = Path.ChangeExtension(GroupName.Text, ".pdf");

                if (System.Windows.MessageBox.Show($"You still have ungrouped pages. Do you wish to combine them into a document called \"{fileName}\"?", "Combine remaining?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    // ToList copies the pages before Pages.Clear, so the new group keeps them.
                    var group = new DocumentGroup(fileName, Pages.ToList(), SelectedTag?.ID ?? Guid.Empty);
                    Pages.Clear();
                    Groups.Add(group);
                }
                else
                {
                    System.Windows.MessageBox.Show("Please group the remaining pages into a document and try again.");
                    return;
                }
            }
            DialogResult = true;
        }

        private void Group_Click(object sender, RoutedEventArgs e)
        {
            // The name is built before the blank check but is used only after that check passes.
            var fileName = Path.ChangeExtension(GroupName.Text, ".pdf");

            if (string.IsNullOrWhiteSpace(GroupName.Text))
            {
                System.Windows.MessageBox.Show("Please specify a document name!");
                GroupName.Focus();
                return;
            }

            // The selection is copied into a list first because the loop below removes those
            // controls from Children.
            var selectedPages = Documents.Children.Cast<DocumentPage>().Where(x => x.Selected).ToList();

            // The selected controls are removed directly instead of calling ReloadPages, so the
            // other pages keep their controls and their selection.
            foreach (DocumentPage selectedPage in selectedPages)
            {
                Documents.Children.Remove(selectedPage);
                Pages.Remove(selectedPage.Page);
            }

            var group = new DocumentGroup(fileName, selectedPages.Select(x => x.Page).ToList(), SelectedTag?.ID ?? Guid.Empty);

            Groups.Add(group);

            GroupList.ItemsSource = Groups;

            // The name box is cleared and the button disabled because the pages that were selected
            // now belong to the new group.
            GroupName.Text = "";

            Group.IsEnabled = false;
        }

        private void Ungroup_Click(object sender, RoutedEventArgs e)
        {
            // The group to undo comes from the Tag of the clicked menu item. Any other sender, or
            // a Tag that is not a group, does nothing.
            var doc = ((sender as System.Windows.Controls.MenuItem)?.Tag as DocumentGroup);
            if (doc == null)
                return;

            foreach (var page in doc.Pages)
            {
                // The returned pages go to the end of Pages, after any pages that were already
                // there.
                Pages.Add(page);
            }

            Groups.Remove(doc);
            GroupList.ItemsSource = Groups;

            // A full reload is needed because the controls for these pages were removed when they
            // were grouped.
            ReloadPages();
        }
        
        #region File Dropping 

            /// <summary>
            /// Attempts to interpret the file as a PDF and parse it into a PdfDocumentBase
            /// </summary>
            private static bool TryRenderPDF(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
            {
                // Any exception thrown while loading means the stream is not treated as a PDF.
                try
                {
                    doc = new PdfLoadedDocument(stream);
                    return true;
                }
                catch (Exception)
                {
                    // ignored
                }

                doc = null;
                return false;
            }

            /// <summary>
            /// Attempts to interpret the file as an image. If it is, parses into a PdfDocumentBase with an embedded image per page.
            /// </summary>
            private static bool TryRenderImage(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
            {
                try
                {
                    // The document gets one section with zero margins, sized exactly to the
                    // bitmap, so the image fills its single page.
                    var bitmap = new PdfBitmap(stream);
                    var document = new PdfDocument();
                    var section = document.Sections.Add();
                    section.PageSettings.Margins.All = 0;

                    section.PageSettings.Width = bitmap.Width;
                    section.PageSettings.Height = bitmap.Height;

                    var page = section.Pages.Add();
                    page.Graphics.DrawImage(bitmap, 0, 0, page.Size.Width, page.Size.Height);
                    doc = document;
                    return true;
                }
                catch (Exception)
                {
                    // ignored
                }

                doc = null;
                return false;
            }

            /// <summary>
            /// Attempts to interpret the file as a generic Text file, and parse it into a PdfDocumentBase
            /// </summary>
            private static bool TryRenderText(Stream stream, [NotNullWhen(true)] out PdfDocumentBase? doc)
            {
                try
                {
                    byte[] buffer = new byte[stream.Length];
                    stream.Read(buffer, 0, buffer.Length);
                    // The bytes are decoded as UTF-8 and drawn in 14pt Courier.
                    string text = System.Text.Encoding.UTF8.GetString(buffer);
                    var document = new PdfDocument();
                    var page = document.Pages.Add();
                    PdfFont font = new PdfStandardFont(PdfFontFamily.Courier, 14);
                    PdfTextElement element = new PdfTextElement(text, font);
                    // Paginate layout continues text that overflows the first page onto new pages.
                    PdfLayoutFormat format = new PdfLayoutFormat { Layout = PdfLayoutType.Paginate, Break = PdfLayoutBreakType.FitPage };
                    element.Draw(page, new System.Drawing.RectangleF(0, 0, page.GetClientSize().Width, page.GetClientSize().Height), format);
                    doc = document;
                    return true;
                }
                catch (Exception)
                {
                    // ignored
                }

                doc = null;
                return false;
            }
            /// <summary>
            /// Renders the contents of <paramref name="stream"/> into a PdfDocumentBase, trying PDF, image and text
            /// in an order chosen by the extension of <paramref name="filename"/>.
            /// </summary>
            /// <exception cref="Exception">Thrown if the file could not be rendered in any format.</exception>
            public static PdfDocumentBase RenderToPDF(string filename, Stream stream)
            {
                // The extension is lowercased so that ".PDF" and ".pdf" take the same branch.
                var extension = Path.GetExtension(filename).ToLower();
                // Each attempt after the first starts again from where the stream started.
                var start = stream.CanSeek ? stream.Position : 0;
                switch (extension)
                {
                    // The reader chosen by the extension is tried first. Text comes last in every
                    // branch because nearly any bytes can be decoded as text.
                    case ".pdf":
                        {
                            if (TryRenderPDF(stream, out var doc))
                                return doc;
                            if (Rewind(stream, start) && TryRenderImage(stream, out doc))
                                return doc;
                            if (Rewind(stream, start) && TryRenderText(stream, out doc)) 
                                return doc;
                        }
                        break;

                    case ".jpg":
                    case ".jpeg":
                    case ".png":
                    case ".bmp":
                        {
                            if (TryRenderImage(stream, out var doc))
                                return doc;
                            if (Rewind(stream, start) && TryRenderPDF(stream, out doc)) 
                                return doc;
                            if (Rewind(stream, start) && TryRenderText(stream, out doc)) 
                                return doc;
                        }
                        break;

                    // Unknown extensions use the same order as image files.
                    default:
                        {
                            if (TryRenderImage(stream, out var doc))
                                return doc;
                            if (Rewind(stream, start) && TryRenderPDF(stream, out doc)) 
                                return doc;
                            if (Rewind(stream, start) && TryRenderText(stream, out doc)) 
                                return doc;
                        }
                        break;
                }
                // Reached only when all three readers fail.
                throw new Exception("Could not render file to PDF");
            }
            
            /// <summary>
            /// Always returns true, so it only serves to chain into the &amp;&amp; conditions. A
            /// stream that cannot seek is left where the last attempt stopped.
            /// </summary>
            private static bool Rewind(Stream stream, long position)
            {
                if (stream.CanSeek)
                    stream.Position = position;
                return true;
            }

            public static PdfDocumentBase RenderToPDF(string filename)
            {
                // The whole file is read into memory so the readers get a seekable stream.
                var stream = new MemoryStream(File.ReadAllBytes(filename));
                return RenderToPDF(filename, stream);
            }

            /// <summary>
            /// Pairs each dropped file name with its rendered document, reading from disk when no
            /// stream came with the drop. A file that fails every reader throws out of this method,
            /// and no files or an empty result both give null.
            /// </summary>
            public static List<Tuple<string, PdfDocumentBase>>? HandleFileDrop(DragEventArgs e)
            {
                var docs = DocumentUtils.HandleFileDrop(e);

                if (docs is null)
                    return null;

                var returns = new List<Tuple<string, PdfDocumentBase>>();

                foreach(var (file, stream) in docs)
                {
                    PdfDocumentBase document;
                    if(stream is null)
                        document = RenderToPDF(file);
                    else
                        document = RenderToPDF(file, stream);
                    returns.Add(new Tuple<string, PdfDocumentBase>(file, document));

                }

                if (returns.Count > 0)
                    return returns;

                return null;
            }

            /// <summary>
            /// Returns one Page per page index, and every Page shares the same loaded document.
            /// </summary>
            public static List<Page> SplitIntoPages(string filename, PdfDocumentBase doc)
            {
                var pages = new List<Page>();
                var loaded = doc.AsLoadedDocument();

                for (var i = 0; i < loaded.PageCount(); ++i)
                {
                    pages.Add(new Page(filename, loaded, i));
                }

                return pages;
            }
            
            private void Documents_Drop(object sender, DragEventArgs e)
            {
                // The drop data is read and rendered while the drop event is live. Pages and
                // controls are touched only inside Dispatcher.Invoke.
                var docs = HandleFileDrop(e);

                // The queued work goes straight back onto the UI thread, so Pages, the panel and
                // the name box are all changed on that thread.
                Task.Run(() =>
                {
                    if (docs is not null)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            var fileName = "";
                            foreach(var (name, doc) in docs)
                            {
                                // After the loop this holds the name of the last dropped file.
                                fileName = name;
                                var pages = SplitIntoPages(name, doc);

                                foreach (var page in pages)
                                {
                                    Pages.Add(page);
                                }
                            }

                            ReloadPages();

                            // The dropped file name is offered as the group name only when the
                            // user has not already typed one.
                            if ((string.IsNullOrWhiteSpace(GroupName.Text)) && !(string.IsNullOrWhiteSpace(fileName)))
                                GroupName.Text = Path.ChangeExtension(fileName, ".pdf");
                        });
                    }
                });
            }

            private void Documents_DragOver(object sender, DragEventArgs e)
            {
                // Accepts both dragged files and the FileGroupDescriptor format and shows the copy
                // cursor for them; anything else is refused.
                if (e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("FileGroupDescriptor"))
                    e.Effects = DragDropEffects.Copy;
                else
                    e.Effects = DragDropEffects.None;

                e.Handled = true;
            }
        #endregion

    }
}
