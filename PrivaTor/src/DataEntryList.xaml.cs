/*
 * A WPF control that lists data entry documents on two grid pages, a live list and a history list,
 * and lets the user upload, tag, annotate, archive, edit, delete and explode them. Uploads come
 * from drag and drop, an open-file dialog or the clipboard, and are converted to PDF where needed
 * before they reach _dataEntryGrid. Selecting rows in either grid raises SelectionChanged and
 * closes any open image windows. Setup does the first load of both grids; after that, Refresh and
 * page switches reload only the page on show.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Microsoft.Win32;
using Syncfusion.Pdf;
using Image = System.Drawing.Image;
using TextBox = System.Windows.Controls.TextBox;

namespace PrivaTor
{
    public partial class DataEntryList : UserControl, ICorePanel, IDockPanel
    {
        public DataEntryList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Loaded the first time the upload menu needs it and then reused; this control never
        /// reloads it.
        /// </summary>
        private List<DataEntryTag> _tags;

        public void Setup()
        {
            // DeleteItem_Click reads Document.ID from the rows, so the column is registered but
            // kept out of view.
            _dataEntryGrid.HiddenColumns.Add(x => x.Document.ID);

            // Both grids load here, unlike Refresh, which reloads only the visible page.
            _dataEntryGrid.Refresh(true, false);
            _historyGrid.Refresh(true, false);
        }

        public void Refresh()
        {
            // Index 0 is the live data entry page and 1 the history page; any other index reloads
            // nothing.
            if (_pages.SelectedIndex == 0)
            {
                _dataEntryGrid.Refresh(false, true);
            }
            else if (_pages.SelectedIndex == 1)
            {
                _historyGrid.Refresh(false, true);
            }
        }
        
        /// <summary>
        /// The cancel argument is never set, so this control never blocks closing.
        /// </summary>
        public void Shutdown(System.ComponentModel.CancelEventArgs cancel)
        {
            ViewList.CloseImageWindows();
        }

        public void RemoveExtractionResult(Guid documentId)
        {
            _dataEntryGrid.RemoveExtractionResult(documentId);
        }
        
        /// <summary>Returns true if any loaded document has unseen field extraction details.</summary>
        public bool HasUnreadDetails => _dataEntryGrid.HasUnreadDetails;

        /// <summary>Returns the number of loaded documents with unseen extraction details.</summary>
        public int UnreadDetailCount => _dataEntryGrid.UnreadDetailCount;

        /// <summary>Marks a document's extraction details as read.</summary>
        public void MarkDetailRead(Guid documentId) => _dataEntryGrid.MarkDetailRead(documentId);

        /// <summary>
        /// Receives the tag's AppliesTo, the entity ID, and whether the document may still be
        /// processed.
        /// </summary>
        public delegate void DateEntrySelectionHandler(string appliesTo, Guid entityID, bool allowprocess);

        public event DateEntrySelectionHandler SelectionChanged;
        
        private List<DataEntryDocument> SelectedScans = new List<DataEntryDocument>();

        /// <summary>
        /// Returns the bytes to upload and may rename the file to .pdf through the ref parameter.
        /// The extension is compared in lower case. Image extensions pass through unchanged only
        /// when ImageUtils recognises the bytes as an image, and PDFs always pass through.
        /// Everything else is rendered to PDF. For example, "scan.PNG" with valid PNG bytes is kept
        /// as is, "notes.txt" becomes "notes.pdf" with rendered bytes, and a ".png" whose bytes are
        /// not recognised is also rendered.
        /// </summary>
        private static byte[] RenderData(ref string filename, byte[] data)
        {
            var extension = Path.GetExtension(filename).ToLower();
            if (extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".bmp")
            {
                if (ImageUtils.TryGetImageType(data, out _))
                    return data;
            }

            if (extension == ".pdf")
            {
                return data;
            }
            else
            {
                // The stream is disposed when this block ends, after the PDF has been saved to
                // bytes.
                using var stream = new MemoryStream(data);
                // Renamed before rendering so the caller uploads under the .pdf name.
                filename = Path.ChangeExtension(filename, "pdf");
                
                return DataEntryReGroupWindow
                    .RenderToPDF(filename, stream)
                    .SaveToBytes();
            }
        }
        
        /// <summary>
        /// Files upload one at a time, each awaited before the next. The first failure stops the
        /// loop and shows a single error; documents already uploaded stay. The progress window
        /// always closes in finally.
        /// </summary>
        private async void DynamicTabItem_Drop(object sender, DragEventArgs e)
        {
            
                // A null result means nothing usable was dropped, so no progress window opens.
                var files = DocumentUtils.HandleFileDrop(e);
                if (files == null)
                    return;

                Progress.Show("Uploading Document...");
                try
                {
                    foreach (var (filename, stream) in files)
                    {
                        var name = filename;
                        byte[] buffer;
                        // With no stream, the name is read as a path on disk.
                        if (stream == null)
                            buffer = File.ReadAllBytes(name);
                        else
                        {
                            // The dropped stream is disposed here once it has been copied into
                            // memory.
                            using (stream)
                            using (var buf = new MemoryStream())
                            {
                                stream.CopyTo(buf);
                                buffer = buf.ToArray();
                            }
                        }
                        buffer = RenderData(ref name, buffer);
                        
                        
                        await _dataEntryGrid.UploadDocumentAsync(name, buffer, Guid.Empty);
                    }
                }
                catch(Exception err)
                {
                    MessageWindow.ShowError("Could not upload documents.", err);
                }
                finally
                {
                    Progress.Close();
                }            
        }
        
        private void DynamicTabItem_DragOver(object sender, DragEventArgs e)
        {
            // Accepts both file paths and the FileGroupDescriptor format. Handled is set so the
            // chosen effect is not replaced by default handling.
            if(e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent("FileGroupDescriptor"))
                e.Effects = DragDropEffects.Copy;
            else
                e.Effects = DragDropEffects.None;
            e.Handled = true;
        }

        private void _documents_OnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // The viewer shows every selected row, but DoSelect reports details only when exactly
            // one row is selected.
            ViewList.Documents = _dataEntryGrid.SelectedRows.ToArray(x => x.ToObject<DataEntryDocument>());
            DoSelect(e.Rows);
        }

        private void DoSelect(CoreRow[] rows)
        {
            // With zero or several rows, the values are "", Guid.Empty and DateTime.MinValue.
            // allowprocess comes from whether the Archived date IsEmpty.
            var appliesTo = rows is { Length: 1 } ? rows[0].Get<DataEntryDocument, String>(x => x.Tag.AppliesTo) : "";
            var entityId = rows is { Length: 1 } ? rows[0].Get<DataEntryDocument, Guid>(x => x.EntityID) : Guid.Empty;
            var completed = rows is { Length: 1 } ? rows[0].Get<DataEntryDocument, DateTime>(x => x.Archived) : DateTime.MinValue;
            SelectionChanged?.Invoke(appliesTo, entityId, completed.IsEmpty());

            // Any image windows left open belong to the previous selection, so they close on every
            // selection change.
            ViewList.CloseImageWindows();            
        }

        private void _historyGrid_OnOnSelectItem(object sender, DynamicGridSelectionEventArgs e)
        {
            // Unlike the live grid, the history grid does not update ViewList.Documents here.
            DoSelect(e.Rows);
        }

        private void _uploadMenu_OnOpened(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on each opening so it matches the current clipboard and
            // selection.
            _uploadMenu.Items.Clear();
            
            _uploadMenu.AddItem("Load from File", null, _addItem_OnClick);

            // At most one paste item appears, with text taking precedence over an image and an
            // image over a file list. _pasteItem_OnClick checks in the same order.
            if (Clipboard.ContainsText())
            {
                _uploadMenu.AddItem("Paste Text from Clipboard", null, _pasteItem_OnClick);
            }
            else if (Clipboard.ContainsImage())
            {
                _uploadMenu.AddItem("Paste Image from Clipboard", null, _pasteItem_OnClick);
            }
            else if (Clipboard.ContainsFileDropList())
            {
                // For example, 2 allowed files give "Paste 2 Files from Clipboard", 1 gives "Paste
                // 1 File", and 0 adds no item.
                var allowed = CheckAllowableFiles();
                if (allowed > 0)
                    _uploadMenu.AddItem($"Paste {allowed} File{(allowed > 1 ? "s" : "")} from Clipboard", null, _pasteItem_OnClick);
            }
            
            _uploadMenu.AddSeparatorIfNeeded();

            var hasContentSelected = _dataEntryGrid.SelectedRows.Length > 0;
            if (hasContentSelected)
            {
                // Note, archive and edit need edit rights; the tag items additionally need
                // CanSetupDataEntryTags.
                if (Security.CanEdit<DataEntryDocument>())
                {
                    if (Security.IsAllowed<CanSetupDataEntryTags>())
                    {
                        if (_tags == null)
                            _tags = DataEntryGrid.GetVisibleTagList();

                        if (_tags.Count > 0)
                        {
                            var menu = _uploadMenu.AddItem("Set Tag", null);
                            foreach (var t in _tags)
                                menu.AddItem(t.Name, null, t, ChangeTag);
                            menu.AddSeparatorIfNeeded();
                            menu.AddItem<DataEntryTag>("Clear Tags", null, null, ChangeTag);
                        }
                    }

                    // Set Note is always available when the user can edit, independent of whether
                    // the CanSetupDataEntryTags flag is configured for this user.
                    _uploadMenu.AddItem("Set Note", null, _dataEntryGrid.SelectedRows, _changeNote_Click);

                    _uploadMenu.AddSeparator();
                    _uploadMenu.AddItem("Archive", null, _remove_OnClick);
                    _uploadMenu.AddItem("Edit", null, _dataEntryGrid.SelectedRows, EditItem_Click);
                }

                if (Security.CanDelete<DataEntryDocument>())
                {
                    _uploadMenu.AddItem("Delete", null, _dataEntryGrid.SelectedRows, DeleteItem_Click);
                }
            }

            // Removes separators left dangling where permission checks skipped items.
            _uploadMenu.RemoveUnnecessarySeparators();
        }

        private void DeleteItem_Click(CoreRow[] obj)
        {
            // Each row's extraction result is dropped before the rows themselves are deleted, then
            // the grid reloads.
            foreach (var row in obj)
            {
                var id = row.Get<DataEntryDocument, Guid>(x => x.Document.ID);
                _dataEntryGrid.RemoveExtractionResult(id);
            }
            _dataEntryGrid.DeleteItems(obj);
            _dataEntryGrid.Refresh(false, true);
        }

        private void EditItem_Click(CoreRow[] rows)
        {
            var items = _dataEntryGrid.LoadItems(rows);
            // The grid reloads only when EditItems returns true.
            if (_dataEntryGrid.EditItems(items, null, false))
            {
                _dataEntryGrid.Refresh(false, true);
            }
        }

        private void ChangeTag(DataEntryTag obj)
        {
            // A null tag maps to Guid.Empty, which the "Clear Tags" item relies on.
            _dataEntryGrid.DoChangeTags(obj?.ID ?? Guid.Empty);
        }
        
        private void _addItem_OnClick()
        {
            var ofd = new OpenFileDialog()
            {
                Filter = "All Files (*.pdf, *.bmp, *.png, *.jpg, *.jpeg)|*.pdf;*.bmp;*.png;*.jpg;*.jpeg",
                Multiselect = true,
                Title = "Select Files to Upload",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };

            if (ofd.ShowDialog() == true)
            {            
                foreach (var file in ofd.FileNames)
                {
                    // Unlike drag and drop, which passes PDFs and recognised images through
                    // RenderData, every file here goes through RenderToPDF in Upload.
                    Upload(Path.GetFileName(file), new FileStream(file, FileMode.Open));
                }
            }
        }

        private void _pasteItem_OnClick()
        {
            if (Clipboard.ContainsText())
            {
                var text = Clipboard.GetText();
                // The text is encoded as UTF-8. The timestamp, down to milliseconds, names the
                // upload.
                Upload($"Pasted Text {DateTime.Now:yyyy-MM-dd hh-mm-ss-fff}.txt", new MemoryStream(new UTF8Encoding().GetBytes(text)));
            }
            else if (Clipboard.ContainsImage())
            {
                if(Clipboard.GetImage() is {} image)
                {
                    // The clipboard image is converted to a bitmap and saved as PNG into memory
                    // before upload.
                    var bitmap = ImageUtils.BitmapSourceToBitmap(image);
                    using var buffer = new MemoryStream();
                    bitmap.Save(buffer, ImageFormat.Png);
                    Upload($"Pasted Image {DateTime.Now:yyyy-MM-dd hh-mm-ss-fff}.png", buffer);
                }
            }
            else if (CheckAllowableFiles() > 0)
            {
                // Uses the same extension list as CheckAllowableFiles, upper-casing the path so
                // ".Pdf" matches.
                var files = Clipboard.GetFileDropList()
                                     .OfType<string>()
                                     .Where(x => new[] { ".PDF", ".PNG", ".JPG", ".JPEG", ".BMP", ".TXT" }.Contains(Path.GetExtension(x.ToUpper())))
                                     .ToArray();
                foreach (var file in files)
                    Upload(Path.GetFileName(file), new FileStream(file, FileMode.Open));
            }
        }

        /// <summary>
        /// Renders any input through RenderToPDF and uploads it synchronously under a .pdf name;
        /// for example, "photo.jpg" uploads as "photo.pdf".
        /// </summary>
        private void Upload(string filename, Stream data)
        {
            var doc = DataEntryReGroupWindow.RenderToPDF(filename, data);
            _dataEntryGrid.UploadDocument(Path.ChangeExtension(filename, "pdf"), doc.SaveToBytes(), Guid.Empty);
        }

        /// <summary>
        /// Counts clipboard file-drop entries whose extension, upper-cased, is in the allowed list.
        /// For example, a.pdf, b.DOCX and c.Jpg give 2.
        /// </summary>
        private static int CheckAllowableFiles()
        {
            var files = Clipboard.GetFileDropList()
                                 .OfType<string>()
                                 .ToArray()
                ;

            files = files.Select(x => Path.GetExtension(x.ToUpper()))
                         .ToArray();

            return files.Count(x => string.Equals(x, ".PDF") || string.Equals(x, ".PNG") || string.Equals(x, ".JPG") ||
                                    string.Equals(x, ".JPEG") || string.Equals(x, ".BMP") || string.Equals(x,".TXT"));
        }

        private void _pages_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Loads the page just switched to, in the same way Refresh does.
            if (_pages.SelectedIndex == 0)
            {
                _dataEntryGrid.Refresh(false, true);
            }
            else if (_pages.SelectedIndex == 1)
            {
                _historyGrid.Refresh(false, true);
            }
        }

        private void _remove_OnClick()
        {
            _dataEntryGrid.DoRemove();
        }

        private void _reopen_OnClick(object sender, RoutedEventArgs e)
        {
            _historyGrid.DoReopen();
        }

        private void _changeNote_Click(CoreRow[] rows)
        {
            // Distinct notes of the chosen rows. If they all share one note it is prefilled,
            // otherwise the box starts empty. For example, "A" and "A" give "A", while "A" and "B"
            // give "".
            var notes = rows.ToObjects<DataEntryDocument>()
                .Select(x => x.Note)
                .Distinct().ToArray();
            var note = notes.Length == 1 ? notes[0] : "";

            if (TextBoxDialog.Execute("Enter note:", ref note, multiline: true))
            {
                // Only the note is passed; the grid applies it to its own selection.
                _dataEntryGrid.DoChangeNote(note);
            }
        }

        private void _dataEntryGrid_OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {            
        }

        private void ViewList_Explode()
        {
            _dataEntryGrid.DoExplode();
        }
        
        private void ViewList_ExplodeAll()
        {           
            _dataEntryGrid.DoExplodeAll();
        }

        private void ViewList_UpdateDocument(DataEntryDocument document, ObmeLor.Core.Document? doc)
        {
            // The extension check is case-sensitive, so only ".pdf" files get a new 256-by-256
            // thumbnail; other files keep theirs. The document is then saved, cached, and the
            // viewer reloaded with the current selection.
            if (Path.GetExtension(doc.FileName) == ".pdf")
                document.Thumbnail = ImageUtils.GetPDFThumbnail(doc.Data, 256, 256, 0);
            
            Client.Save(document, "");
            DataEntryCache.Cache.Add(new DocumentCachedDocument(doc));
            ViewList.UpdateViewList(_dataEntryGrid.SelectedRows.ToArray(x => x.ToObject<DataEntryDocument>()), true);
        }

        public event DocumentOCRContextMenuOpeningEvent OCRContextMenuOpening;
        
        private void ViewList_OnOCRContextMenuOpening(object sender, DocumentOCRContextMenuArgs args)
        {
            // Forwards the viewer's OCR menu event to this control's listeners, with this control
            // as sender.
            OCRContextMenuOpening?.Invoke(this, args);
        }
    }
}
