/*
 * Builds and caches the palette of items that can be placed on quote diagrams: active symbols,
 * areas and connectors, plus one fixed scale bar. The three entity types are read from the server
 * in one multi-query, and each row becomes a node or connector view model in one shared
 * collection. The four public sequences filter that collection by model type, and each one first
 * triggers the lazy load. Symbol images come from documents fetched in a second query, which must
 * finish before any symbol is built. Refresh drops every cached field and loads again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.UI.Xaml.Diagram;

namespace PrivaTor
{
    public static partial class QuoteDiagramSymbolCache
    {

        /// <summary>
        /// Raw query results kept from loading; they are only read while the collection is being
        /// built.
        /// </summary>
        private static MultiQuery _data;
        /// <summary>
        /// Documents whose Data bytes hold the symbol images. This is filled in CheckCache before
        /// any symbol is created, because CreateSymbol searches it.
        /// </summary>
        private static CoreTable _documents;
        /// <summary>
        /// The single collection holding every built model. Null means nothing is loaded yet, and
        /// that is the flag CheckCache tests.
        /// </summary>
        private static ObservableCollection<GroupableViewModel> _symbols;
        private static System.Windows.ResourceDictionary _resources;
        
        public static System.Windows.ResourceDictionary Resources {
            get
            {
                return GetResources();
            }
        }

        /// <summary>
        /// Each of these four properties makes sure the cache is loaded, then returns a lazily
        /// evaluated view of the shared collection filtered by model type.
        /// </summary>
        public static IEnumerable<QuoteDiagramSymbolModel> Symbols
        {
            get
            {
                CheckCache();
                return _symbols.OfType<QuoteDiagramSymbolModel>();
            }
        }
        
        public static IEnumerable<QuoteDiagramAreaModel> Areas
        {
            get
            {
                CheckCache();
                return _symbols.OfType<QuoteDiagramAreaModel>();
            }
        }
        
        public static IEnumerable<QuoteDiagramConnectorModel> Connectors
        {
            get
            {
                CheckCache();
                return _symbols.OfType<QuoteDiagramConnectorModel>();
            }
        }

        public static IEnumerable<QuoteDiagramScalerModel> Scalers
        {
            get
            {
                CheckCache();
                return _symbols.OfType<QuoteDiagramScalerModel>();
            }
        }
        
        /// <summary>
        /// Loads the Syncfusion basic shapes dictionary on first use and reuses it afterwards.
        /// CheckCache does not touch it, so after Refresh it is only reloaded when Resources is
        /// next read.
        /// </summary>
        private static ResourceDictionary GetResources()
        {
            if (_resources == null)
            {
                _resources = new ResourceDictionary();
                _resources.Source = new Uri("/Syncfusion.SfDiagram.Wpf;component/Resources/BasicShapes.xaml", UriKind.RelativeOrAbsolute);
            }

            return _resources;
        }

        /// <summary>
        /// Fills the fields shared by every cached model from a row of the given entity type: the
        /// ID Guid as text, Group as Key and Caption as Name.
        /// </summary>
        private static TModel CreateModel<TModel, TEntity>(CoreRow row) 
            where TModel: GroupableViewModel, new()
            where TEntity : QuoteDiagramEntity
        {
            var result = new TModel();
            result.ID = row.Get<TEntity, Guid>(x => x.ID).ToString();
            result.Key = row.Get<TEntity, string>(x => x.Group);
            result.Name = row.Get<TEntity, string>(x => x.Caption);
            return result;                    
        }
        
        /// <summary>
        /// A symbol node drawn with its vector document (an SVG from _documents) and sized like an
        /// area, in hundredths; it carries its kit for the takeoffs.
        /// </summary>
        private static QuoteDiagramSymbolModel CreateSymbol(CoreRow row)
        {
            var result = CreateModel<QuoteDiagramSymbolModel, QuoteDiagramSymbol>(row);
            result.KitID = row.Get<QuoteDiagramSymbol, Guid>(x => x.Kit.ID);
            // Length and Width are stored as whole hundredths, so 250 gives 2.5 units. Length
            // becomes the height.
            result.UnitHeight = row.Get<QuoteDiagramSymbol, int>(x => x.Length) / 100f;
            result.UnitWidth = row.Get<QuoteDiagramSymbol, int>(x => x.Width) / 100f;
            var symbolID = row.Get<QuoteDiagramSymbol, Guid>(x => x.Symbol.ID);
            // Finds the symbol's document by ID among the preloaded documents. When there is no
            // match, data stays null and the template shows an Image with no source.
            var data = _documents.Rows.FirstOrDefault(r => r.Get<Document, Guid>(x => x.ID) == symbolID)?.Get<Document, byte[]>(x => x.Data);
            var image = data is null ? null : ImageUtils.SvgToBitmapImage(new System.IO.MemoryStream(data));
            // The template is a factory, so each applied node gets its own Image control, and all
            // of them share the one decoded bitmap.
            result.ContentTemplate = TemplateGenerator.CreateDataTemplate(() => new Image { Source = image, Stretch = Stretch.Fill });
            result.Constraints = NodeConstraints.Default | NodeConstraints.AllowDrop;
            // The caption annotation is added only when ShowCaption is set; otherwise Annotations
            // is not assigned here.
            if (row.Get<QuoteDiagramSymbol, bool>(x => x.ShowCaption))
                result.Annotations = new AnnotationCollection
                {
                    new AnnotationEditorViewModel { FontSize = 8, Content = row.Get<QuoteDiagramSymbol, string>(x => x.Caption) }
                };
            return result;
        }

        /// <summary>
        /// Builds an area node as a half-transparent filled rectangle with a solid outline. Sizes
        /// use the same hundredths scale as symbols, and the caption is always shown.
        /// </summary>
        private static QuoteDiagramAreaModel CreateArea(CoreRow row)
        {
            var result = CreateModel<QuoteDiagramAreaModel, QuoteDiagramArea>(row);
            result.UnitHeight = row.Get<QuoteDiagramArea, int>(x => x.Length) / 100f;
            result.UnitWidth = row.Get<QuoteDiagramArea, int>(x => x.Width) / 100f;
            // The lambda captures result and row, so each time the template is applied it creates
            // a new Path with colours read from the row at that moment.
            var template = TemplateGenerator.CreateDataTemplate( () =>
            {
                var path = new System.Windows.Shapes.Path();
                // The rectangle's own size hardly matters, because Stretch.Fill scales it to the
                // node's bounds.
                path.Data = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, result.UnitWidth, result.UnitHeight));
                path.Stretch = System.Windows.Media.Stretch.Fill;
                path.Fill = new SolidColorBrush(
                    ImageUtils.StringToMediaColor(row.Get<QuoteDiagramArea, string>(x => x.FillColor)) ) {Opacity = 0.5};
                path.Stroke = new SolidColorBrush(ImageUtils.StringToMediaColor(row.Get<QuoteDiagramArea, string>(x => x.LineColor)));
                path.StrokeThickness = 1;
                return path;
            });

            result.ContentTemplate = template;
                                   
            result.Constraints = NodeConstraints.Default | NodeConstraints.AllowDrop;

            result.Annotations = new AnnotationCollection
            {
                new AnnotationEditorViewModel()
                {
                    FontSize = 8,
                    Content = row.Get<QuoteDiagramArea, string>(x=>x.Caption)
                }
            };
            
            return result;
        }

        private static QuoteDiagramConnectorModel CreateConnector(CoreRow row)
        {
            var result = CreateModel<QuoteDiagramConnectorModel, QuoteDiagramConnector>(row);

            var width = row.Get<QuoteDiagramConnector, int>(x => x.Width) / 100.0;
            var length = row.Get<QuoteDiagramConnector, int>(x => x.Length) / 100.0;


            // A zero Length is treated as 100 units, so the connector never collapses to a single
            // point.
            if (length == 0)
                length = 100;

            // This computes diag = sqrt(length²/2) = length/√2, the offset along each axis for a
            // 45° line of the given length. For example, Length 1000 gives 10 units and diag ≈
            // 7.07.
            length = length * length;
            var diag = length / 2.0;
            diag = Math.Sqrt(diag);
            
            // Both ends are offset by the width. With Width 200 and Length 1000, the line runs
            // from (2,2) to about (9.07,9.07).
            result.SourcePoint = new Point(width, width);
            result.TargetPoint = new Point(diag + width, diag + width);
            
            var pathStyle = new Style(typeof(System.Windows.Shapes.Path));
            pathStyle.Setters.Add(new Setter(System.Windows.Shapes.Shape.StrokeProperty, 
                new SolidColorBrush(ImageUtils.StringToMediaColor(row.Get<QuoteDiagramConnector, string>(x=>x.Color)))));
            // Width serves as the stroke thickness and, for straight and orthogonal segments, as
            // the corner radius too.
            pathStyle.Setters.Add(new Setter(System.Windows.Shapes.Shape.StrokeThicknessProperty, width));
            result.ConnectorGeometryStyle = pathStyle;

            // The row's Type is read again for each comparison, and it chooses one of four segment
            // kinds.
            IConnectorSegment segment = null;
            
            //Segment
            if (row.Get<QuoteDiagramConnector, QuoteDiagramConnectorType>(x => x.Type) == QuoteDiagramConnectorType.Straight)
                segment = new StraightSegment();
            else if (row.Get<QuoteDiagramConnector, QuoteDiagramConnectorType>(x => x.Type) == QuoteDiagramConnectorType.Orthogonal)
                segment = new OrthogonalSegment();
            else if (row.Get<QuoteDiagramConnector, QuoteDiagramConnectorType>(x => x.Type) == QuoteDiagramConnectorType.CubicCurve)
                segment = new CubicCurveSegment();
            else if (row.Get<QuoteDiagramConnector, QuoteDiagramConnectorType>(x => x.Type) == QuoteDiagramConnectorType.QuadraticCurve)
                segment = new QuadraticCurveSegment();

            if ((segment is StraightSegment || segment is OrthogonalSegment))
                result.CornerRadius = width;
            
            result.Segments = new ObservableCollection<IConnectorSegment>() { segment };

            return result;
        }

        /// <summary>
        /// Creates the scale bar node, which has no database row. Its ID is CoreUtils.FullGuid as
        /// text, Key and Name are blank, its size is fixed at 100 by 10 units, and its caption
        /// reads 1000. The method is public, so callers can create more scalers beyond the one in
        /// the cache.
        /// </summary>
        public static QuoteDiagramScalerModel CreateScaler()
        {
            var result = new QuoteDiagramScalerModel()
            {
                ID = CoreUtils.FullGuid.ToString(),
                Key = "",
                Name = "",
                UnitHeight = 10,
                UnitWidth = 100,                
            };

            result.ContentTemplate = ScalerTemplate();
            
            result.Constraints = NodeConstraints.AllowDrop | NodeConstraints.Default;
            result.Annotations = new AnnotationCollection()
            {
                new AnnotationEditorViewModel()
                {
                    FontSize = 8,
                    Content = "1000"
                }
            };
            return result;
        }
        
        /// <summary>
        /// Returns a template that draws the scale bar in firebrick: end ticks at 0 and 1000 on a
        /// box 100 tall, joined by a centre line with a rectangle between 300 and 700, all
        /// stretched to fit the node.
        /// </summary>
        public static DataTemplate ScalerTemplate()
        {
            return TemplateGenerator.CreateDataTemplate(() =>
            {
                var path = new System.Windows.Shapes.Path()
                {
                    Data = System.Windows.Media.Geometry.Parse(
                        "M 000 000 L 000 100 M 000 050 L 300 050 L 300 080 L 700 080 L 700 020 L 300 020 L 300 050 M 700 050 L 1000 050 M 1000 000 L 1000 100"),
                    Stretch = System.Windows.Media.Stretch.Fill,
                    Stroke = new SolidColorBrush(Colors.Firebrick),
                    StrokeThickness = 1
                };
                return path;
            });
        }
        

        /// <summary>
        /// Builds the cache only while _symbols is null, so later calls cost nothing and the
        /// contents stay fixed until Refresh.
        /// </summary>
        private static void CheckCache()
        {
            if (_symbols == null)
            {
                _symbols = new ObservableCollection<GroupableViewModel>();
                _data = new MultiQuery();
                // Only rows with Active set are requested for each of the three entity types, and
                // the single Query call fetches all of them.
                _data.Add<QuoteDiagramSymbol>(
                    Filter<QuoteDiagramSymbol>.Where(x => x.Active).IsEqualTo(true));
                _data.Add<QuoteDiagramConnector>(
                    Filter<QuoteDiagramConnector>.Where(x => x.Active).IsEqualTo(true));
                _data.Add<QuoteDiagramArea>(
                    Filter<QuoteDiagramArea>.Where(x=>x.Active).IsEqualTo(true));
                
                _data.Query();
                var t = _data.Get<QuoteDiagramSymbol>();

                // Empty symbol IDs are dropped before the documents are fetched, so symbols with
                // no linked document simply find no match later.
                var ids = t.ExtractValues<QuoteDiagramSymbol, Guid>(x => x.Symbol.ID).Where(x=>x != Guid.Empty).ToArray();

                // This second query has to run before the symbol loop, because CreateSymbol looks
                // up images in _documents.
                _documents = new Client<Document>().Query(
                    Filter<Document>.Where(x=>x.ID).InList(ids));
                
                // The collection is filled in this order: symbols, then areas, then connectors,
                // then the single scaler.
                foreach (var row in t.Rows)
                {                    
                    _symbols.Add(CreateSymbol(row));
                }

                foreach (var row in _data.Get<QuoteDiagramArea>().Rows)
                {
                    _symbols.Add(CreateArea(row));
                }

                foreach (var row in _data.Get<QuoteDiagramConnector>().Rows)
                {
                    _symbols.Add(CreateConnector(row));
                }

                _symbols.Add(CreateScaler());
            }
        }

        /// <summary>
        /// Clears every cached field and reloads the models at once. The resource dictionary is
        /// rebuilt only when it is next requested.
        /// </summary>
        public static void Refresh()
        {
            _data = null;
            _documents = null;
            _symbols = null;
            _resources = null;
            CheckCache();
        }
                
    }
}
