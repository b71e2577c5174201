/*
 * Shows shipment locations on an OpenStreetMap map and keeps the map in step with the view model
 * reached through DataContext. Four styled properties are bound in the constructor to view model
 * properties of the same names. Static class handlers react to changes in them by rebuilding the
 * marker layer, zooming, centering or fitting a box. Each Marker becomes a styled Mapsui point
 * feature carrying its shipment IDs. Taps near a feature and viewport changes flow back to the
 * view model through FeatureClicked and its Resolution property.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using ObmeLor.Core;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using DynamicData.Kernel;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Messaging;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI.Avalonia;
using Mapsui.Widgets.InfoWidgets;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls.Primitives;
namespace BRIVOTO.Avalonia.Modules
{
    public partial class DeliveryMapsView : UserControl
    {
        /// <summary>
        /// One point on the map. The constructor stores longitude in Coordinates.X and latitude in
        /// Coordinates.Y. Concatenated starts at 1 and becomes the label when the marker is drawn
        /// as a merged point.
        /// </summary>
        public class Marker
        {
            public Marker(string number, double latitude, double longitude, List<Guid> shipmentID)
            {
                Number = number;
                Concatenated = 1;
                ShipmentID = shipmentID;
                Coordinates = new Point(longitude, latitude);
            }
            public string Number { get; set; }
            public Point Coordinates { get; set; }
            /// <summary>
            /// The constructor does not set IsConcat. Callers pass its value into ToFeature to pick
            /// the merged style.
            /// </summary>
            public bool IsConcat;
            public int Concatenated;
            public List<Guid> ShipmentID;

            /// <summary>
            /// Projects longitude and latitude to spherical Mercator and builds a point feature. A
            /// merged marker becomes a blue square turned 45 degrees, labelled with the
            /// Concatenated count on a transparent background. A single marker is a lime circle
            /// labelled with Number on black, offset 12 to the right. Data holds the shipment IDs,
            /// so a tapped feature can be traced back to its shipments.
            /// </summary>
            public IFeature ToFeature(bool isConcat)
            {
                var coordinate = SphericalMercator.FromLonLat(Coordinates.X, Coordinates.Y);
                var pointFeature = new PointFeature(coordinate.x, coordinate.y);

                pointFeature["Label"] = Number;
                pointFeature.Styles.Add(new SymbolStyle
                {
                    SymbolType = isConcat ? Mapsui.Styles.SymbolType.Rectangle : Mapsui.Styles.SymbolType.Ellipse,
                    SymbolRotation = isConcat ? 45 : 0,
                    Fill = new Mapsui.Styles.Brush(isConcat ? Mapsui.Styles.Color.Blue : Mapsui.Styles.Color.Lime),
                    SymbolScale = 0.5
                });
                pointFeature.Styles.Add(new LabelStyle
                {
                    Text = isConcat ?  Concatenated.ToString() : Number,
                    Offset = isConcat ? new Mapsui.Styles.Offset(-4, 0) : new Mapsui.Styles.Offset(12, 0),
                    HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                    ForeColor = Mapsui.Styles.Color.White,
                    BackColor = new Mapsui.Styles.Brush(isConcat ? Mapsui.Styles.Color.Transparent : Mapsui.Styles.Color.Black),
                    CollisionDetection = true
                });

                pointFeature.Data = ShipmentID;
                return pointFeature;
            }
        }
        /// <summary>
        /// The getters have no setters. Values arrive through the bindings set up in the
        /// constructor.
        /// </summary>
        public static readonly StyledProperty<ObservableCollection<Marker>> ShipmentMarkersProperty =
            AvaloniaProperty.Register<DeliveryMapsView, ObservableCollection<Marker>>(
                nameof(ShipmentMarkers),
                new ObservableCollection<Marker>());

        public ObservableCollection<Marker> ShipmentMarkers 
        {
            get => GetValue(ShipmentMarkersProperty);
        }

        public static readonly StyledProperty<Point> CoordinatesProperty =
            AvaloniaProperty.Register<DeliveryMapsView, Point>(nameof(Coordinates));

        public Point Coordinates
        {
            get => GetValue(CoordinatesProperty);
        }
        
        public static readonly StyledProperty<int> ZoomLevelProperty =
            AvaloniaProperty.Register<DeliveryMapsView, int>(nameof(ZoomLevel));

        public int ZoomLevel
        {
            get => GetValue(ZoomLevelProperty);
        }
        
        public static readonly StyledProperty<Rect> BoxProperty =
            AvaloniaProperty.Register<DeliveryMapsView, Rect>(nameof(Box));

        public Rect Box
        {
            get => GetValue(BoxProperty);
        }

        /// <summary>
        /// World units per screen pixel in the current viewport. It sets the tap radius and is sent
        /// to the view model.
        /// </summary>
        public double Resolution => Map1.Map.Navigator.Viewport.Resolution;
        
        private readonly MemoryLayer _shipmentLayer;
        
        /// <summary>
        /// These class handlers run for every instance whenever a bound value changes. This is how
        /// the map follows the view model.
        /// </summary>
        static DeliveryMapsView()
        {
            ShipmentMarkersProperty.Changed.AddClassHandler<DeliveryMapsView>(ShipmentMarkersChanged);
            CoordinatesProperty.Changed.AddClassHandler<DeliveryMapsView>(CoordinatesChanged);
            ZoomLevelProperty.Changed.AddClassHandler<DeliveryMapsView>(ZoomLevelChanged);
            BoxProperty.Changed.AddClassHandler<DeliveryMapsView>(BoxChanged);
        }
        
        /// <summary>
        /// Moves the collection-change subscription from the old collection to the new one, so the
        /// old collection no longer holds this view's handler. It then rebuilds the layer's
        /// features from the new markers.
        /// </summary>
        private static void ShipmentMarkersChanged(DeliveryMapsView view, AvaloniaPropertyChangedEventArgs args)
        {
            if (args.OldValue is INotifyCollectionChanged oldObservable)
            {
                oldObservable.CollectionChanged -= view.ShipmentMarkers_CollectionChanged;
            }
            
            view.ShipmentMarkers.CollectionChanged += view.ShipmentMarkers_CollectionChanged;
            view._shipmentLayer.Features = view.ShipmentMarkers.Select(x => x.ToFeature(x.IsConcat));
        }
        
        public DeliveryMapsView()
        {
            InitializeComponent();
            
            // No source is set on these bindings, so each one resolves the property of the same
            // name on the DataContext.
            this.Bind(ShipmentMarkersProperty, new global::Avalonia.Data.Binding(nameof(ShipmentMarkers), global::Avalonia.Data.BindingMode.Default));

            this.Bind(CoordinatesProperty, new global::Avalonia.Data.Binding(nameof(Coordinates), global::Avalonia.Data.BindingMode.Default));
            this.Bind(ZoomLevelProperty, new global::Avalonia.Data.Binding(nameof(ZoomLevel), global::Avalonia.Data.BindingMode.Default));
            this.Bind(BoxProperty, new global::Avalonia.Data.Binding(nameof(Box), global::Avalonia.Data.BindingMode.Default));
            
            // Built after the bindings are set up. It starts from whatever ShipmentMarkers holds
            // at this point.
            _shipmentLayer = CreateShipmentLayer();

            // A tap reports every point feature within ten pixels of it. At a resolution of 2.5
            // metres per pixel, the radius is 25 metres. Several nearby features can each trigger
            // FeatureClicked for the same tap.
            Map1.Map.Tapped += (o,e) => {
                    
                foreach (var item in _shipmentLayer.Features.OfType<PointFeature>())
                    if (e.WorldPosition.Distance(item.Point) < Resolution * 10)
                        if(DataContext is DeliveryMapsViewModel model)
                            model.FeatureClicked(item);
            };
            // Keeps the view model's Resolution current as the user pans and zooms.
            Map1.Map.Navigator.ViewportChanged += NavigatorOnViewportChanged;
            Map1.Map.Layers.Add(OpenStreetMap.CreateTileLayer(), 0);
            Map1.Map.Layers.Add(_shipmentLayer, 0);
            
            // Disable loggin and performance widgets
            var loggingWidget = Map1.Map.Widgets.OfType<LoggingWidget>().FirstOrDefault();
            if(loggingWidget != null)
                loggingWidget.Enabled = false;

            var performanceWidget = Map1.Map.Widgets.OfType<PerformanceWidget>().FirstOrDefault();
            if (performanceWidget != null)
                performanceWidget.Enabled = false;
            
        }


        /// <summary>
        /// Reads DataContext and updates the view model on the UI thread through InvokeAsync. The
        /// returned task is not awaited but is handed to LogIfFail.
        /// </summary>
        private void NavigatorOnViewportChanged(object? sender, Mapsui.ViewportChangedEventArgs e)
        {
            Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (DataContext is DeliveryMapsViewModel model)
                    model.Resolution = Resolution;
            }).GetTask().LogIfFail();
        }

        #region Dependency Properties

        private void ShipmentMarkers_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
        }
        
        /// <summary>
        /// Zooms the map to the bound ZoomLevel each time that value changes.
        /// </summary>
        private static void ZoomLevelChanged(DeliveryMapsView view, AvaloniaPropertyChangedEventArgs args)
        {
            view.Map1.Map.Navigator.ZoomToLevel(view.ZoomLevel);
        }

        /// <summary>
        /// Here X is read as latitude and Y as longitude, the reverse of Marker.Coordinates.
        /// </summary>
        private static void CoordinatesChanged(DeliveryMapsView view, AvaloniaPropertyChangedEventArgs args)
        {
            var coordinate = SphericalMercator.FromLonLat(view.Coordinates.Y, view.Coordinates.X);
            view.Map1.Map.Navigator.CenterOn(coordinate.x, coordinate.y);
        }

        /// <summary>
        /// Left and Right are read as longitudes, Top and Bottom as latitudes. After fitting the
        /// projected box, one ZoomOut step widens the view past its edges.
        /// </summary>
        private static void BoxChanged(DeliveryMapsView view, AvaloniaPropertyChangedEventArgs args)
        {
            var lefttop = SphericalMercator.FromLonLat(view.Box.Left, view.Box.Top);
            var rightbottom = SphericalMercator.FromLonLat(view.Box.Right, view.Box.Bottom);
            view.Map1.Map.Navigator.ZoomToBox(new Mapsui.MRect(lefttop.x, lefttop.y, rightbottom.x, rightbottom.y));
            view.Map1.Map.Navigator.ZoomOut();
        }
        
        #endregion

        /// <summary>
        /// The layer-wide style has zero scale, so no default symbol is drawn. Each feature's own
        /// symbol and label styles render instead.
        /// </summary>
        private MemoryLayer CreateShipmentLayer()
        {
            return new MemoryLayer
            {
                Name = "Shipment Layer",
                Features = ShipmentMarkers.Select(x => x.ToFeature(x.IsConcat)),
                Style = new SymbolStyle { SymbolScale = 0 }
            };
        }
    }
}
