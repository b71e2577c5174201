/*
 * Shows an entity's spreadsheet document in a spreadsheet editor and uses the same CRC-checked
 * local cache as RTFEditorControl. Setting Document closes any open workbook, then Load either
 * downloads the file and updates pdfindex.json and "{id}.ffd", or reads the cached bytes. The
 * bytes are then opened in the editor. When the workbook has loaded, the workbook and every
 * worksheet are protected with an empty password.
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

using Syncfusion.UI.Xaml.Spreadsheet;
using Syncfusion.UI.Xaml.Spreadsheet.Helpers;
using Syncfusion.XlsIO;


namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Interaction logic for SpreadsheetEditorControl.xaml
    /// </summary>
    public partial class SpreadsheetEditorControl : UserControl, IDocumentEditor
    {
        private IEntityDocument _document;

        public SpreadsheetEditorControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Unload runs before the new value is stored, so the previous workbook is closed even when
        /// null is assigned.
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
        /// True when the cache file, index, index entry or server row is missing, or the server CRC
        /// differs from the indexed one. A differing CRC also shows a revision message.
        /// </summary>
        private bool DownloadNeeded(Guid id)
        {
            if (!System.IO.File.Exists(System.IO.Path.Combine(CoreUtils.GetPath(), $"{id.ToString()}.ffd")))
                return true;

            string indexfile = System.IO.Path.Combine(CoreUtils.GetPath(), "pdfindex.json");
            if (!System.IO.File.Exists(indexfile))
                return true;

            Dictionary<Guid, string> dict = Serialization.Deserialize<Dictionary<Guid, string>>(System.IO.File.ReadAllText(indexfile));

            if (!dict.ContainsKey(id))
                return true;

            var rows = new Client<Document>().Query(FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), id),
                Columns.None<Document>().Add(x => x.CRC));
            var row = rows.Rows.FirstOrDefault();

            if (row == null)
                return true;

            if (row.Get<Document, string>(x => x.CRC, true).Equals(dict[id]))
                return false;

            MessageBox.Show("This document has been revised, and will now refresh.\n\nPlease check the drawing for any applicable changes.");
            return true;
        }

        /// <summary>
        /// Keeps the bytes of the most recently loaded document; Unload does not clear it.
        /// </summary>
        private byte[]? documentdata;

        private void Load()
        {
            if (_document is null)
                return;

            string target = System.IO.Path.Combine(CoreUtils.GetPath(), $"{_document.Document.ID.ToString()}.ffd");

            using (new WaitCursor())
            {
                if (DownloadNeeded(_document.Document.ID))
                {
                    var document = new Client<Document>().Load(FilterBuilder.IsEqualTo<Document, Guid>(Filter<Document>.Where(x => x.ID), _document.Document.ID)).FirstOrDefault();

                    // With no server document, Load stops here and the editor keeps nothing open.
                    if (document is null)
                    {
                        MessageBox.Show("Unable to Load File!");
                        return;
                    }

                    string indexfile = System.IO.Path.Combine(CoreUtils.GetPath(), "pdfindex.json");

                    Dictionary<Guid, string> dict = new Dictionary<Guid, string>();
                    if (System.IO.File.Exists(indexfile))
                        dict = Serialization.Deserialize<Dictionary<Guid, string>>(System.IO.File.ReadAllText(indexfile));

                    // Other documents' entries are kept because the existing index is deserialized
                    // before this entry is overwritten.
                    dict[_document.Document.ID] = document.CRC;

                    System.IO.File.WriteAllText(indexfile, Serialization.Serialize(dict));

                    documentdata = document.Data;

                    System.IO.File.WriteAllBytes(target, documentdata);
                }
                else
                {
                    // The cache is current, so the bytes come from disk and no download happens.
                    documentdata = System.IO.File.ReadAllBytes(target);
                }
                
                // The stream is disposed as soon as Open returns.
                using (var stream = new System.IO.MemoryStream(documentdata))
                {
                    
                    Editor.Open(stream);
                }

            }
        }

        private void Unload()
        {
            if (_document != null)
            {
                // Closes the open workbook through the editor's command before the field is
                // cleared.
                Editor.Commands.FileClose.Execute(Editor);
                _document = null;
            }
        }

        private void Editor_OnWorkbookLoaded(object sender, WorkbookLoadedEventArgs args)
        {
            // Protects the workbook first and then each worksheet in turn, all with an empty
            // password.
            Editor.Protect(true, true, "");
            foreach (IWorksheet worksheet in Editor.Workbook.Worksheets)
            {
                Editor.ProtectSheet(worksheet, "");
            }
        }
    }
}
