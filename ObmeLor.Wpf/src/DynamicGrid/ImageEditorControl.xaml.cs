/*
 * Shows one document as an image in an image editor with its toolbar hidden, and keeps a local
 * copy of the file bytes. Setting Document clears the current image and loads the new one; a null
 * document leaves the editor empty. Each cached file sits in the CoreUtils.GetPath() folder, named
 * by document ID with a .ffd extension. The pdfindex.json file in the same folder maps each ID to
 * the CRC it was saved with, so the server is asked for the data only when the local copy is
 * missing or outdated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.ImageEditor;

namespace ObmeLor.DynamicGrid;

public partial class ImageEditorControl : UserControl, IDocumentEditor
{

    private IEntityDocument _document;
    public IEntityDocument Document
    {
        get => _document;
        set
        {
            UnloadImage();
            _document = value;
            LoadImage();
        }
    }

    private byte[] documentdata;
    public ImageEditorControl()
    {
        InitializeComponent();
        Editor.ToolbarSettings.IsToolbarVisiblity = false;
    }

    /// <summary>
    /// Returns true when the cached file, the index file or the ID's index entry is missing, when
    /// the server has no row for the ID, or when the server CRC differs from the stored one. Only
    /// the CRC column is queried. For example, a stored CRC of "a1" against a server CRC of "b2"
    /// shows the revision notice and returns true.
    /// </summary>
    private bool DownloadNeeded(Guid id)
    {
        string filename = Path.Combine(CoreUtils.GetPath(), $"{id.ToString()}.ffd");
        if (!File.Exists(filename))
            return true;
        
        string indexfilename = Path.Combine(CoreUtils.GetPath(), $"pdfindex.json");
        if (!File.Exists(indexfilename))
            return true;
        
        var crcDict = Serialization.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(indexfilename), false);
        if (!crcDict.ContainsKey(id))
            return true;
        
        var documentRow = new Client<Document>().Query(Filter<Document>.Where(x => x.ID).IsEqualTo(id),
            Columns.None<Document>().Add(x => x.CRC)).Rows.FirstOrDefault();
        if (documentRow is null)
            return true;
         
        // CRC didn't match.
        if (!documentRow.Get<Document, string>(x => x.CRC).Equals(crcDict[id]))
        {
            MessageBox.Show("This document has been revised, and will now refresh.\n\nPlease check the drawing for any applicable changes.");
            return true;
        }
        return false;
    }
    
    private void LoadImage()
    {
        if (_document is null)
        {
            return;
        }

        string targetfile = Path.Combine(CoreUtils.GetPath(),$"{_document.Document.ID.ToString()}.ffd");
        
        using (new WaitCursor())
        {
            if (DownloadNeeded(_document.Document.ID))
            {
                var document = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(_document.Document.ID)).FirstOrDefault();

                if (document is null)
                {
                    // The Document setter has already cleared the image, so on failure the editor
                    // stays empty.
                    MessageBox.Show("Unable to Load File!");
                    return;
                }

                string indexfilename = Path.Combine(CoreUtils.GetPath(), $"pdfindex.json");

                var crcDict = new Dictionary<Guid, string>();

                if (File.Exists(indexfilename))
                {
                    crcDict = Serialization.Deserialize<Dictionary<Guid, string>>(File.ReadAllText(indexfilename), false);
                }
                // Only this ID's entry is replaced; entries for other documents already in the
                // index are kept.
                crcDict[_document.Document.ID] = document.CRC;
                
                File.WriteAllText(indexfilename, Serialization.Serialize(crcDict, false));
                documentdata = document.Data;

                File.WriteAllBytes(targetfile, documentdata);
            }
            else
            {
                documentdata = File.ReadAllBytes(targetfile);
            }
            Editor.ImageSource = (System.Windows.Media.ImageSource)ImageUtils.LoadImage(documentdata);
        }
    }

    private void UnloadImage()
    {
        if (Editor.ImageSource is not null)
        {
            Editor.ImageSource = null;
        }
    }
}
