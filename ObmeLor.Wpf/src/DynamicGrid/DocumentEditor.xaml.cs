/*
 * Shows a dialog with one tab per document, ordered by ascending Superceded value, and builds a
 * viewer for a tab only when that tab becomes selected. The selection handler picks the control
 * from the file extension and hands it the document. When a tab is deselected, its control is
 * given a null document and removed from the tab. Setup runs with bReady false, so selection
 * changes during construction are ignored. Closing clears the selection, which also releases the
 * open control, except when ButtonsVisible is false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public partial class DocumentEditor : ThemableWindow
{
    private readonly bool bReady = false;
    
    public DocumentEditor(params IEntityDocument[] documents)
    {
        SaveAllowed = false;
        InitializeComponent();
        CreateTabs(CheckSuperceded(documents));
        bReady = true;
        // Clears any selection made while the tabs were added, so no editor is built until the
        // user picks a tab.
        Documents.SelectedIndex = -1;
    }
    
    /// <summary>
    /// These are the columns this window relies on: the entity ID, Superceded for sorting, and the
    /// document ID and file name for tab headers and extension checks.
    /// </summary>
    public static Columns<T> RequiredColumns<T>() where T : IEntityDocument =>
            Columns.None<T>()
                    .Add(x => ((IEntity)x).ID)
                    .Add(x => x.Superceded)
                    .Add(x => x.Document.ID)
                    .Add(x => x.Document.FileName);
    
    private List<IEntityDocument>  CheckSuperceded(IEntityDocument[] documents)
    {
        var documentlist = documents.ToList();
        if (documentlist.Count() > 1)
        {
            // Sorts a copy of the array in place; a list of zero or one item is already in order.
            documentlist.Sort((x, y) => x.Superceded.CompareTo(y.Superceded));
        }        
        return documentlist;
    }


    /// <summary>
    /// Set in OnClosing. When ButtonsVisible is false, it makes the selection handler skip the
    /// final deselection.
    /// </summary>
    private bool bClosing = false;
    private void CreateTabs(List<IEntityDocument> documents)
    {
        
        foreach (var doc in documents)
        {
            var tabItem = new DynamicTabItem();
            tabItem.Header = Path.GetFileName(doc.Document.FileName);
            tabItem.Tag = doc;
            Documents.Items.Add(tabItem);
        }
        
    }

    public bool SaveAllowed { get; set; }
    
    public bool ButtonsVisible { get; set; }
    
    public string Watermark { get; set; }

    private void Documents_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!bReady)
            return;
        
        if (!ButtonsVisible && bClosing)
        {
            return;
        }
        
        for (int i = 0; i < e.RemovedItems.Count; i++)
        {
            if (e.RemovedItems[i] is DynamicTabItem tabItem)
            {
                // Clearing the document first lets the control unload what it shows; for example,
                // ImageEditorControl drops its image.
                if (tabItem.Content is IDocumentEditor documentEditor)
                    documentEditor.Document = null;
                
                tabItem.Content = null;
            }
        }
        
        for (int i = 0; i < e.AddedItems.Count; i++)
        {
            if (e.AddedItems[i] is DynamicTabItem tabItem)
            {
                if (tabItem.Tag is IEntityDocument doc)
                {
                    // Queued on the dispatcher, so the control is built after this handler returns
                    // rather than during the selection change.
                    Dispatcher.BeginInvoke(() =>
                    {
                        IDocumentEditor? newEditor = null;

                        // Lower-casing makes the match case-insensitive, so Plan.PDF opens in the
                        // PDF control; an extension not listed here leaves the tab empty.
                        var ext = Path.GetExtension(doc.Document.FileName).ToLower();
                        if (ext.Equals(".pdf"))
                        {
                            // Only the PDF control receives this window's SaveAllowed,
                            // ButtonsVisible and Watermark settings.
                            newEditor = new PDFEditorControl()
                            {
                                SaveAllowed = SaveAllowed,
                                ButtonsVisible = ButtonsVisible,
                                Watermark = Watermark
                            };
                        }
                        else if (ext.Equals(".png") || ext.Equals(".bmp") || ext.Equals(".jpg") || ext.Equals(".jpeg"))
                        {
                            newEditor = new ImageEditorControl();
                        }
                        else if (ext.Equals(".xls") || ext.Equals(".xlsx"))
                        {
                            newEditor = new SpreadsheetEditorControl();
                        }
                        else if (ext.Equals(".doc") || ext.Equals(".docx") || ext.Equals(".rtf") || ext.Equals(".html")
                                 || ext.Equals(".htm") || ext.Equals(".txt"))
                        {
                            newEditor = new RTFEditorControl();
                        }

                        if (newEditor is not null)
                        {
                            // Content is set before Document, so the control is already in the tab
                            // when it loads the file.
                            tabItem.Content = newEditor;
                            newEditor.Document = doc;
                        }
                    });
                }
            }
        }
        e.Handled = true;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        bClosing = true;
        // bClosing is set before the base call and the selection is cleared after it, so the
        // resulting deselection sees the closing state.
        base.OnClosing(e);
        Documents.SelectedIndex = -1;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
    }
    
    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
    
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
