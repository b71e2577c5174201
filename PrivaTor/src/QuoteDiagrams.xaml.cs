/*
 * Shows a quote's drawings as tabs. Each QuoteDiagram gets a tab holding a QuoteDiagramControl
 * over a bitmap rendered from one page of a PDF document. Refresh queries the diagrams of the
 * Master quote, loads every referenced document into a cache in one query, and rebuilds the tabs.
 * Adding a diagram picks a quote document, reuses the cached document or loads it, then saves and
 * shows one diagram per imported page. Renaming or deleting a tab saves or deletes the diagram
 * stored in that tab's Tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Wpf;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Diagram;
using Syncfusion.Windows.Tools.Controls;
using ObmeLor.WPF;
using Rect = System.Windows.Rect;
using Point = System.Windows.Point;

namespace PrivaTor
{
    /// <summary>
    /// Interaction logic for QuoteDiagrams.xaml
    /// </summary>
    public partial class QuoteDiagrams : UserControl, IPanel<QuoteDiagram>, IMasterDetailControl<Quote>
    {
        public QuoteDiagrams()
        {
            InitializeComponent();
        }
        
        
        /// <summary>
        /// The quote whose diagrams are shown. When it is null or has an empty ID, Refresh queries
        /// with a None filter, so no diagrams load; AddDiagram_Click reads its ID without a null
        /// check.
        /// </summary>
        public Quote Master { get; set; }
        
        public event DataModelUpdateEvent? OnUpdateDataModel;
        public bool IsReady { get; set; }
        public void CreateToolbarButtons(IPanelHost host)
        {
        }

        public void Setup()
        {
            LoadSettings();
        }

        public void Shutdown(CancelEventArgs cancel)
        {
        }

        /// <summary>
        /// Filled by LoadSettings when Setup runs.
        /// </summary>
        private QuoteDiagramScreenSettings settings;

        /// <summary>
        /// Diagrams currently shown. Refresh clears and reloads it, AddDiagram_Click appends each
        /// newly saved one, and DataModel builds its ID filter from it.
        /// </summary>
        private readonly List<QuoteDiagram> _diagrams = new List<QuoteDiagram>();
        /// <summary>
        /// Cache of loaded Document records, so pages can be rendered without loading a document
        /// again; each Refresh replaces it.
        /// </summary>
        private List<Document> _documents = new List<Document>();
        public void Refresh()
        {
            // Clearing removes every tab, so the placeholder re-added next always sits at index 0,
            // which DeleteDiagram_Click depends on.
            DrawingsTab.Items.Clear();
            DrawingsTab.Items.Add(new TabItemExt()
            {
                Header = "..",
                Style = Resources["HiddenStyle"] as Style
            });

            _diagrams.Clear();
            var data =
                new Client<QuoteDiagram>().Query(
                    (Master?.ID ?? Guid.Empty) == Guid.Empty
                        ? new Filter<QuoteDiagram>().None()
                        : Filter<QuoteDiagram>.Where(x => x.Quote.ID).IsEqualTo(Master!.ID));
            _diagrams.AddRange(data.Rows.Select(x => x.ToObject<QuoteDiagram>()));
            
            // Gathers the document IDs of all queried diagrams so their PDFs load in a single
            // query rather than one per diagram.
            var docids = data.ExtractValues<QuoteDiagram, Guid>(x => x.Document.Document.ID, true).ToArray();
            _documents = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).InList(docids)).ToList();
            
            foreach (var diag in _diagrams)
            {
                // ExtractImage returns null when the document is not in the cache, and the tab is
                // still created with that null image.
                var background = ExtractImage(diag.Document.Document.ID, diag.DocumentPage);
                CreateDrawing(diag, background);
            }
        }

        public string SectionName => "Quote Diagrams";

        public DataModel DataModel(Selection selected)
        {
            var ids = _diagrams?.Select(x => x.ID).ToArray() ?? new Guid[] { };
            return new BaseDataModel<QuoteDiagram>(Filter<QuoteDiagram>.Where(x => x.ID).InList(ids));
        }
        
        public Dictionary<string, object[]> Selected()
        {
            return new Dictionary<string, object[]>();
        }

        public void Heartbeat(TimeSpan time)
        {
        }

        private void LoadSettings()
        {
            settings = new UserConfiguration<QuoteDiagramScreenSettings>().Load();
        }
        
        private void SaveSettings()
        {
            new UserConfiguration<QuoteDiagramScreenSettings>().Save(settings);
        }

        /// <summary>
        /// Renders every page of the cached PDF to bitmaps and returns only the one at the
        /// zero-based page index; an index past the last page fails at the array access.
        /// </summary>
        private BitmapImage? ExtractImage(Guid id, int page)
        {
            var doc = _documents.FirstOrDefault(x => x.ID.Equals(id));
            if (doc != null)
            {
                var images = ImageUtils.PDFToBitmapArray(doc.Data);
                return ImageUtils.AsBitmapImage(images[page]);
            }
            return null;
        }

        /// <summary>
        /// Compares each header with object.Equals, so a header that is not a string never matches
        /// the name.
        /// </summary>
        private bool TabNameExists(string name)
        {
            foreach (TabItemExt tab in DrawingsTab.Items)
            {
                if (Equals(tab.Header, name))
                    return true;
            }
            return false;
        }

        private void CreateDrawing(QuoteDiagram diagram, BitmapImage background)
        {
            var quoteDiagram = diagram;
            TabItemExt item = new()
            {
                Header = quoteDiagram.Description,
                Tag = quoteDiagram
            };
            var view = new QuoteDiagramControl
            {
                Diagram = quoteDiagram,
                Image = background
            };
            item.Content = view;
            DrawingsTab.Items.Add(item);
        }

        private void DeleteDrawing(object sender, CloseTabEventArgs e)
        {
            
        }

        /// <summary>
        /// The Tag holds the diagram CreateDrawing stored, so the edited header text becomes its
        /// Description before it is saved.
        /// </summary>
        private void AfterRenameTab(object sender, AfterLabelEditEventArgs e)
        {
            var diag = e.TabItem.Tag as QuoteDiagram;
            diag.Description = e.HeaderAfterEdit.ToString();
            new Client<QuoteDiagram>().Save(diag, "Renamed Diagram");
        }

        private void TabChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            QuoteDiagramSymbolCache.Refresh();
        }

        private void AddDiagram_Click(object sender, RoutedEventArgs e)
        {
            var pdfSearch = FilterBuilder.EndsWith(FilterBuilder.EndsWith(Filter<QuoteDocument>.Where(x => x.Document.FileName), ".pdf").Or(x => x.Document.FileName), ".PDF");
            var selector = new MultiSelectDialog<QuoteDocument>(Filter<QuoteDocument>.Where(x => x.Entity.ID).IsEqualTo(Master!.ID), null);
            if (selector.ShowDialog())
            {
                var qdoc = selector.Items().FirstOrDefault(); // can only select 1 anyway
                
                var doc = _documents.FirstOrDefault(x => x.ID.Equals(qdoc.Document.ID));
                
                // A document missing from the cache is loaded by ID and added, so the pages
                // rendered below and any later Refresh share it.
                if (doc == null)
                {
                    doc = new Client<Document>().Load(Filter<Document>.Where(x => x.ID).IsEqualTo(qdoc.Document.ID)).FirstOrDefault();
                    _documents.Add(doc);
                }

                var originalImages = ImageUtils.PDFToBitmapArray(doc.Data);
                // from and to are one-based page numbers. For a 3-page PDF, Yes imports pages 1 to
                // 3, while No followed by choosing 2 sets both to 2. Cancel, or dismissing the
                // page prompt, returns before anything is saved.
                var from = 1;
                var to = originalImages.Length;
                if (originalImages.Length > 1)
                {
                    var result = MessageBox.Show("This PDF contains multiple pages.  Do you want to import all pages?", "Multi-Page PDF Found", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Cancel)
                        return;
                    else if (result == MessageBoxResult.No)
                    {
                        int page = from;
                        if (NumberEdit.Execute("Select PDF Page", from, to, ref page))
                        {
                            from = page;
                            to = page;
                        }
                        else
                            return;
                    }
                }
                
                for (int i = from; i <= to; i++)
                {
                    var diag = new QuoteDiagram();
                    // A single-page import of page 1 keeps the bare file name; any other page gets
                    // its number appended, e.g. "plan 2" for page 2.
                    if (from == to && from == 1)
                        diag.Description = System.IO.Path.GetFileNameWithoutExtension(doc.FileName);
                    else
                        diag.Description = $"{System.IO.Path.GetFileNameWithoutExtension(doc.FileName)} {i}";
                    // Links the diagram to the chosen quote document and its underlying document,
                    // copying their fields so the new record carries them without reloading.
                    diag.Document.ID = qdoc.ID;
                    diag.Document.Synchronise(qdoc);
                    diag.Document.Document.ID = qdoc.Document.ID;
                    diag.Document.Document.Synchronise(qdoc.Document);
                    // DocumentPage is zero-based, so page i is stored as i - 1, the same index
                    // ExtractImage uses after a Refresh.
                    diag.DocumentPage = i - 1;
                    diag.Quote.ID = Master!.ID;
                    new Client<QuoteDiagram>().Save(diag, "");
                    _diagrams.Add(diag);
                    CreateDrawing(diag, ImageUtils.AsBitmapImage(originalImages[i - 1]));
                }
            }
        }

        private void DeleteDiagram_Click(object sender, RoutedEventArgs e)
        {
            // Index 0 is the hidden placeholder tab, which carries no diagram in its Tag.
            if (DrawingsTab.SelectedIndex > 0) // skip the first tab!
            {
                var tab = DrawingsTab.Items[DrawingsTab.SelectedIndex] as TabItemExt;
                var diag = tab!.Tag as QuoteDiagram;
                new Client<QuoteDiagram>().Delete(diag!, "Diagram Deleted");
                DrawingsTab.Items.Remove(tab);
            }
        }
    }

    /// <summary>
    /// Diagram node view model that carries a KitID alongside the standard node properties.
    /// </summary>
    public class QuoteDiagramSymbolModel : NodeViewModel
    {
        public Guid KitID { get; set; }
    }
    
    /// <summary>
    /// Diagram node view model that carries a TakeoffUnitID alongside the standard node properties.
    /// </summary>
    public class QuoteDiagramAreaModel : NodeViewModel
    {
        public Guid TakeoffUnitID { get; set; }
    }
    

    public class QuoteDiagramConnectorModel : ConnectorViewModel
    {
    }

    public class QuoteDiagramScalerModel : NodeViewModel
    {
        
    }

}
