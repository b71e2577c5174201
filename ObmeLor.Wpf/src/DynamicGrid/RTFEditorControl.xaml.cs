/*
 * Shows an entity's document in a rich text editor, backed by a local cache of the file bytes.
 * Setting Document unloads the current document, stores the new one and calls Load. Load asks
 * DownloadNeeded whether the cached "{id}.ffd" file under CoreUtils.GetPath() still matches the
 * server by comparing CRCs recorded in pdfindex.json. It downloads and re-caches the file when
 * needed and reads the cache otherwise. The bytes are then opened in a format chosen from the file
 * name's extension. SpreadsheetEditorControl uses the same cache folder, file names and index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;

using Syncfusion.Windows.Controls.RichTextBoxAdv;


using FormatType = Syncfusion.Windows.Controls.RichTextBoxAdv.FormatType;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for RTFEditorControl.xaml
    /// </summary>
    public partial class RTFEditorControl : UserControl, IDocumentEditor
    {
        private IEntityDocument _document;

        public RTFEditorControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter clears the editor before replacing the document. Assigning null therefore
        /// only empties the editor, because Load returns at once on null.
        /// </summary>
        public IEntityDocument Document
        {
            get
            {
                return _document;
            }
            set
            {
                Unload();
                _document = value;
                Load();
            }
        }

        /// <summary>
        /// Returns true when the cache file, the index file, the index entry or the server row is
        /// missing, or when the CRCs differ. It returns false only when the server CRC equals the
        /// stored one; a differing CRC also shows a message.
        /// </summary>
        private bool DownloadNeeded(Guid id)
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(CoreUtils.GetPath(),$"{id.ToString()}.ffd")))
                return true;

            string indexfile = System.IO.Path.Combine(CoreUtils.GetPath(), "pdfindex.json");
            if (!System.IO.File.Exists(indexfile))
                return true;

            Dictionary<Guid, string> dict = Serialization.Deserialize<Dictionary<Guid, string>>(System.IO.File.ReadAllText(indexfile));

            if (!dict.ContainsKey(id))
                return true;

            // Requests only the CRC column, so the document data is not transferred just for the
            // check.
            var rows = new Client<Document>().Query(FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), id),
                Columns.None<Document>().Add(x => x.CRC));
            var row = rows.Rows.FirstOrDefault();

            if (row == null)
                return true;

            // The comparison is an exact string match; for example, a stored "A1B2" against a
            // server "A1B2" keeps the cached file.
            if (row.Get<Document, string>(x => x.CRC, true).Equals(dict[id]))
                return false;

            MessageBox.Show("This document has been revised, and will now refresh.\n\nPlease check the drawing for any applicable changes.");
            return true;
        }

        private void Load()
        {
            if (_document is null)
                return;

            string target = System.IO.Path.Combine(CoreUtils.GetPath(), $"{_document.Document.ID.ToString()}.ffd");

            using (new WaitCursor())
            {

                byte[] data;

                if (DownloadNeeded(_document.Document.ID))
                {
                    // A full load of the document, including its Data, used only when the cache is
                    // stale.
                    var document = new Client<Document>().Load(FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), _document.Document.ID)).FirstOrDefault();

                    if (document is null)
                    {
                        // Returns without loading anything, so the editor stays empty after the
                        // setter's Unload.
                        MessageBox.Show("Unable to Load File!");
                        return;
                    }

                    string indexfile = System.IO.Path.Combine(CoreUtils.GetPath(), "pdfindex.json");

                    Dictionary<Guid, string> dict = new Dictionary<Guid, string>();
                    if (System.IO.File.Exists(indexfile))
                        dict = Serialization.Deserialize<Dictionary<Guid, string>>(System.IO.File.ReadAllText(indexfile));

                    // The existing index is read first, so entries for other documents survive;
                    // this document's entry is set to the fresh CRC.
                    dict[_document.Document.ID] = document.CRC;

                    System.IO.File.WriteAllText(indexfile, Serialization.Serialize(dict));

                    data = document.Data;

                    System.IO.File.WriteAllBytes(target, data);
                }
                else
                {
                    data = System.IO.File.ReadAllBytes(target);
                }

                using (var stream = new System.IO.MemoryStream(data))
                {

                    // The extension is lower-cased and its dot removed, so "Spec.HTM" becomes
                    // "htm" and maps to Html. A name with no extension, or any unlisted one, falls
                    // back to Txt.
                    var type = System.IO.Path.GetExtension(_document.Document.FileName).ToLower().TrimStart('.') switch
                    {
                        "docx" => FormatType.Docx,
                        "doc" => FormatType.Doc,
                        "html" => FormatType.Html,
                        "htm" => FormatType.Html,
                        "rtf" => FormatType.Rtf,
                        _ => FormatType.Txt
                    };

                    Editor.Load(stream, type);
                }

            }
        }

        /// <summary>
        /// Does nothing when no document is set; otherwise it detaches the editor's document before
        /// clearing the field.
        /// </summary>
        private void Unload()
        {
            if (_document != null)
            {
                Editor.Document = null;
                _document = null;
            }
        }

        /// <summary>
        /// Switches the editor to read-only once loading finishes.
        /// </summary>
        private void Editor_OnWorkbookLoaded(object sender, Syncfusion.UI.Xaml.Spreadsheet.Helpers.WorkbookLoadedEventArgs args)
        {
            Editor.IsReadOnly = true;
        }
    }
}
