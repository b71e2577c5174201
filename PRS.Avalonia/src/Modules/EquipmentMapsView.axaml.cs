/*
 * Shows job and equipment markers on an OpenStreetMap base map and moves the map camera in
 * response to bound values. Each styled property is bound in the constructor to a DataContext
 * member of the same name. Its class handler either pushes the marker list into a MemoryLayer or
 * calls the map's Navigator. Marker collections are watched for in-place changes, and any change
 * rebuilds the whole layer's feature set. Jobs are drawn in red and equipment in blue, both as the
 * symbol and as its label.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Mapsui;
using Mapsui.Layers;
using Mapsui.Projections;
using Mapsui.Styles;
using Mapsui.Tiling;
using Mapsui.UI.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class EquipmentMapsView : UserControl
{
    /// <summary>
    /// A named point in degrees, projected to map coordinates only when turned into a feature.
    /// </summary>
    public class Marker
    {
        public Marker(string code, double latitude, double longitude)
        {
            Code = code;
            // Stored as X = longitude and Y = latitude, so Marker("A", -31.95, 115.86) gives
            // Coordinates (115.86, -31.95).
            Coordinates = new Point(longitude,latitude);
        }

        public string Code { get; set; }
        public Point Coordinates { get; set; } 
        
        /// <summary>
        /// Projects the longitude/latitude pair to spherical Mercator metres, then attaches the
        /// code both as a "Label" field and as a text style beside the layer's symbol.
        /// </summary>
        public IFeature ToFeature(bool isJob)
        {
            var (x, y) = SphericalMercator.FromLonLat(Coordinates.X, Coordinates.Y);
            var pointFeature = new PointFeature(x, y);
            pointFeature["Label"] = this.Code;

            // The offset of 8 with left alignment starts the text just right of the symbol, and
            // its colour matches that layer's fill.
            var label = new LabelStyle
            {
                Text = Code,
                Offset = new Offset(8, 0),
                HorizontalAlignment = LabelStyle.HorizontalAlignmentEnum.Left,
                ForeColor = isJob ? Color.Red : Color.Blue,
                BackColor = new Brush(Color.Transparent)
            };
            
            pointFeature.Styles.Add(label);

            return pointFeature;
        }
    }
    
    /// <summary>
    /// The read-only wrapper below has no setter, so the value comes from the constructor's
    /// binding.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<Marker>> JobMarkersProperty  = AvaloniaProperty.Register<EquipmentMapsView, ObservableCollection<Marker>>(nameof(JobMarkers), defaultBindingMode: BindingMode.OneWay, defaultValue: new ObservableCollection<Marker>());

    public ObservableCollection<Marker> JobMarkers
    {
        get => GetValue(JobMarkersProperty);
    }

    public static readonly StyledProperty<ObservableCollection<Marker>> EquipmentMarkersProperty  = AvaloniaProperty.Register<EquipmentMapsView, ObservableCollection<Marker>>(nameof(EquipmentMarkers), defaultBindingMode: BindingMode.OneWay, defaultValue: new ObservableCollection<Marker>());

    public ObservableCollection<Marker> EquipmentMarkers
    {
        get => GetValue(EquipmentMarkersProperty);
    }
    
    /// <summary>
    /// Read in CoordinatesChanged with X as latitude and Y as longitude, the reverse of Marker's
    /// order.
    /// </summary>
    public static readonly StyledProperty<Point> CoordinatesProperty = AvaloniaProperty.Register<EquipmentMapsView, Point>(nameof(Coordinates), defaultBindingMode: BindingMode.OneWay);

    public Point Coordinates
    {
        get => GetValue(CoordinatesProperty);
    }

    /// <summary>
    /// Passed straight to Navigator.ZoomToLevel whenever it changes.
    /// </summary>
    public static readonly StyledProperty<int> ZoomLevelProperty =
        AvaloniaProperty.Register<EquipmentMapsView, int>(nameof(ZoomLevel), defaultBindingMode: BindingMode.OneWay);

    public int ZoomLevel
    {
        get => GetValue(ZoomLevelProperty);
    }

    /// <summary>
    /// Left and Right are read as longitudes, Top and Bottom as latitudes.
    /// </summary>
    public static readonly StyledProperty<Rect> BoxProperty =
        AvaloniaProperty.Register<EquipmentMapsView, Rect>(nameof(Box), defaultBindingMode: BindingMode.OneWay);

    public Rect Box
    {
        get => GetValue(BoxProperty);
    }
    
    /// <summary>
    /// Registering the handlers once per class means every instance reacts to its own property
    /// changes without wiring them per object.
    /// </summary>
    static EquipmentMapsView()
    {
        JobMarkersProperty.Changed.AddClassHandler<EquipmentMapsView>(JobMarkersChanged);
        EquipmentMarkersProperty.Changed.AddClassHandler<EquipmentMapsView>(EquipmentMarkersChanged);
        CoordinatesProperty.Changed.AddClassHandler<EquipmentMapsView>(CoordinatesChanged);
        ZoomLevelProperty.Changed.AddClassHandler<EquipmentMapsView>(ZoomLevelChanged);
        BoxProperty.Changed.AddClassHandler<EquipmentMapsView>(BoxChanged);
    }

    private static void BoxChanged(EquipmentMapsView view, AvaloniaPropertyChangedEventArgs args)
    {
        // Both corners are projected separately because the box is in degrees while the navigator
        // works in Mercator metres.
        var topleft = SphericalMercator.FromLonLat(view.Box.Left, view.Box.Top);
        var bottomright = SphericalMercator.FromLonLat(view.Box.Right, view.Box.Bottom);

        view.Map.Map.Navigator.ZoomToBox(new MRect(topleft.x, topleft.y, bottomright.x, bottomright.y));
        // A single zoom-out step after fitting the box leaves a margin, so markers on the edge are
        // not clipped.
        view.Map.Map.Navigator.ZoomOut();    
    }
    
    private static void ZoomLevelChanged(EquipmentMapsView view, AvaloniaPropertyChangedEventArgs args)
    {
        view.Map.Map.Navigator.ZoomToLevel(view.ZoomLevel);
    }
    
    private static void CoordinatesChanged(EquipmentMapsView view, AvaloniaPropertyChangedEventArgs args)
    {
        // Y is passed as longitude and X as latitude, matching how this property is read.
        var (xc, yc) = SphericalMercator.FromLonLat(view.Coordinates.Y, view.Coordinates.X);
        view.Map.Map.Navigator.CenterOn(xc, yc);
    }

    private static void JobMarkersChanged(EquipmentMapsView view, AvaloniaPropertyChangedEventArgs args)
    {
        // Detaching from the replaced collection stops its later edits from overwriting the layer
        // with stale markers.
        if (args.OldValue is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged -= view.JobMarkers_CollectionChanged;
        }

        view.JobMarkers.CollectionChanged += view.JobMarkers_CollectionChanged;
        
        // The whole feature list is rebuilt; true marks these as jobs, giving red labels.
        view._jobLayer.Features = view.JobMarkers.Select(x => x.ToFeature(true));
    }
    
    private static void EquipmentMarkersChanged(EquipmentMapsView view, AvaloniaPropertyChangedEventArgs args)
    {
        if (args.OldValue is INotifyCollectionChanged collectionChanged)
        {
            collectionChanged.CollectionChanged -= view.EquipmentMarkers_CollectionChanged;
        }

        view.EquipmentMarkers.CollectionChanged += view.EquipmentMarkers_CollectionChanged;
        
        // false gives blue equipment labels.
        view._equipmentLayer.Features = view.EquipmentMarkers.Select(x => x.ToFeature(false));
    }

    public EquipmentMapsView()
    {
        InitializeComponent();

        // Each binding uses the property's own name as its path, so the DataContext must expose
        // members named JobMarkers, EquipmentMarkers, Coordinates, ZoomLevel and Box.
        var jobBinding = new Binding() { Path = nameof(JobMarkers), Mode = BindingMode.Default };
        Bind(JobMarkersProperty, jobBinding);
        var equipmentBinding = new Binding() { Path = nameof(EquipmentMarkers), Mode = BindingMode.Default };
        Bind(EquipmentMarkersProperty, equipmentBinding);
        var coordinatesBinding = new Binding() { Path = nameof(Coordinates), Mode = BindingMode.Default };
        Bind(CoordinatesProperty, coordinatesBinding);
        var zoomBinding = new Binding() { Path = nameof(ZoomLevel), Mode = BindingMode.Default };
        Bind(ZoomLevelProperty, zoomBinding);
        var boxBinding = new Binding() { Path = nameof(Box), Mode = BindingMode.Default };
        Bind(BoxProperty, boxBinding);
        
        // The layers are built from whatever marker collections the properties hold at this point.
        _jobLayer = CreateJobLayer();
        _equipmentLayer = CreateEquipmentLayer();
        
        // Layers draw in the order added, so the tiles sit underneath and equipment symbols draw
        // above job symbols.
        Map.Map.Layers.Add(OpenStreetMap.CreateTileLayer()); 
        Map.Map.Layers.Add(_jobLayer);
        Map.Map.Layers.Add(_equipmentLayer);

        // Hides Mapsui's performance and logging overlays when the control includes them.
        var performanceWidget = Map.Map.Widgets.FirstOrDefault(x => x is Mapsui.Widgets.InfoWidgets.PerformanceWidget);
        if (performanceWidget is not null)
            performanceWidget.Enabled = false;
        var loggingWidget = Map.Map.Widgets.FirstOrDefault(x => x is Mapsui.Widgets.InfoWidgets.LoggingWidget);
        if (loggingWidget is not null)
            loggingWidget.Enabled = false;
    }

    /// <summary>
    /// Any add, remove, move or reset triggers a full rebuild rather than applying e's individual
    /// changes.
    /// </summary>
    private void EquipmentMarkers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _equipmentLayer.Features = EquipmentMarkers.Select(x => x.ToFeature(false));
    }

    private void JobMarkers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        _jobLayer.Features = JobMarkers.Select(x => x.ToFeature(true));
    }

    private readonly MemoryLayer _jobLayer;
    private readonly MemoryLayer _equipmentLayer;
  
    private MemoryLayer CreateJobLayer()
    {
        var layer = new MemoryLayer
        {
            Name = "Job Layer",
            Features = JobMarkers.Select(x => x.ToFeature(true))
        };

        // A rectangle rotated 45 degrees draws as a red diamond at a fifth of the default symbol
        // size.
        layer.Style = new SymbolStyle {
            SymbolScale = 0.2,
            SymbolRotation = 45,
            SymbolType = SymbolType.Rectangle,
            Fill = new Brush(Color.Red)
        };
        return layer;
    }
    
    private MemoryLayer CreateEquipmentLayer()
    {
        var layer = new MemoryLayer
        {
            Name = "Equipment Layer",
            Features = EquipmentMarkers.Select(x => x.ToFeature(false))
        };
        
        // Equipment uses slightly larger blue circles, at a quarter of the default symbol size, so
        // it stays distinct from the job diamonds.
        layer.Style = new SymbolStyle {
            SymbolScale = 0.25,
            SymbolType = SymbolType.Ellipse,
            Fill = new Brush(Color.Blue)
        };
        return layer;
    }
}
