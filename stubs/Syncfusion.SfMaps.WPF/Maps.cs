// Stand-in for Syncfusion.UI.Xaml.Maps (Syncfusion.SfMaps.WPF, paid and not served): a map renderer, so a plain stand-in that holds the layers and converts a point on the control to latitude and longitude; it fetches and draws no tiles.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Maps")]

namespace Syncfusion.UI.Xaml.Maps
{
    /// <summary>The item a marker template is chosen for: the marker's own data object.</summary>
    public class CustomDataSymbol
    {
        public object? Data { get; set; }
    }

    public class SfMap : Control
    {
        public SfMap()
        {
            Layers = new ObservableCollection<ImageryLayer>();
            Layers.CollectionChanged += (_, e) => { foreach (ImageryLayer layer in e.NewItems ?? Array.Empty<ImageryLayer>()) layer.Map = this; };
        }

        public double ZoomLevel { get; set; } = 1;
        public double MinZoom { get; set; } = 1;
        public double MaxZoom { get; set; } = 20;
        public ObservableCollection<ImageryLayer> Layers { get; }

        /// <summary>Raised by zooming and panning with the mouse, which this stand-in does not draw.</summary>
        public event EventHandler<ZoomEventArgs>? ZoomedIn;
        public event EventHandler<ZoomEventArgs>? ZoomedOut;
        public event EventHandler<PanEventArgs>? Panned;
    }

    public class ZoomEventArgs : EventArgs
    {
        public double PreviousLevel { get; set; }
        public double CurrentLevel { get; set; }
    }

    public class PanEventArgs : EventArgs
    {
    }

    /// <summary>A tiled layer centred on a latitude (X) and longitude (Y).</summary>
    public class ImageryLayer : FrameworkElement
    {
        internal SfMap? Map { get; set; }
        public Point Center { get; set; }
        public IEnumerable? Markers { get; set; }
        public ObservableCollection<SubShapeFileLayer> SubShapeFileLayers { get; } = new();

        protected virtual string GetUri(int X, int Y, int Scale) => "";

        /// <summary>The longitude (X) and latitude (Y) under a point of the map control, in Web Mercator at the map's zoom.</summary>
        public Point GetLatLonFromPoint(Point point)
        {
            var zoom = Map?.ZoomLevel ?? 1;
            var worldSize = 256 * Math.Pow(2, zoom);
            var latRad = Center.X * Math.PI / 180;
            var centreX = (Center.Y + 180) / 360 * worldSize;
            var centreY = (1 - Math.Log(Math.Tan(latRad) + 1 / Math.Cos(latRad)) / Math.PI) / 2 * worldSize;
            var x = centreX + point.X - (Map?.ActualWidth ?? 0) / 2;
            var y = centreY + point.Y - (Map?.ActualHeight ?? 0) / 2;
            var lon = x / worldSize * 360 - 180;
            var lat = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / worldSize))) * 180 / Math.PI;
            return new Point(lon, lat);
        }
    }

    public class SubShapeFileLayer : FrameworkElement
    {
        public ObservableCollection<UIElement> MapElements { get; } = new();
        public void Refresh() => InvalidateVisual();
    }

    /// <summary>A shape drawn over the map at latitude/longitude points.</summary>
    public abstract class MapElement : FrameworkElement
    {
        public Brush? Fill { get; set; }
        public Brush? Stroke { get; set; }
        public double StrokeThickness { get; set; }
    }

    public class MapPolygon : MapElement
    {
        public ObservableCollection<Point> Points { get; set; } = new();
    }

    public class MapPolyline : MapElement
    {
        public ObservableCollection<Point> Points { get; set; } = new();
    }

    public class MapCircle : MapElement
    {
        public Point Center { get; set; }
        public double Radius { get; set; }
    }
}
