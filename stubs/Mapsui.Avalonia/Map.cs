// Stand-in for Mapsui's map model (a map renderer is not rebuilt here): the map holds its layers,
// widgets and a navigator whose viewport (centre and resolution in spherical-mercator metres)
// follows the calls the program makes; taps are reported in world coordinates.
using System.Collections.ObjectModel;
using Mapsui.Layers;
using Mapsui.Widgets;

namespace Mapsui
{
    public record MPoint(double X, double Y)
    {
        public double Distance(MPoint point) => Math.Sqrt(Math.Pow(X - point.X, 2) + Math.Pow(Y - point.Y, 2));
    }

    public record MRect(double MinX, double MinY, double MaxX, double MaxY);

    public class Viewport
    {
        public double CenterX { get; internal set; }
        public double CenterY { get; internal set; }
        /// <summary>World units per screen pixel.</summary>
        public double Resolution { get; internal set; } = Navigator.ZoomLevelZeroResolution;
        public double Width { get; internal set; }
        public double Height { get; internal set; }

        /// <summary>
        /// This stub's viewport has no rotation, so none is applied, unlike Mapsui's viewport,
        /// which applies its rotation when converting.
        /// </summary>
        public MPoint ScreenToWorld(double x, double y) =>
            new(CenterX + (x - Width / 2) * Resolution, CenterY - (y - Height / 2) * Resolution);
    }

    public class ViewportChangedEventArgs(Viewport viewport) : EventArgs
    {
        public Viewport Viewport { get; } = viewport;
    }

    public class Navigator
    {
        // The resolution of zoom level 0 for 256-pixel tiles over the spherical-mercator world.
        internal const double ZoomLevelZeroResolution = 156543.03392804097;

        public Viewport Viewport { get; } = new();

        public event EventHandler<ViewportChangedEventArgs>? ViewportChanged;

        /// <summary>
        /// duration is ignored, so the centre moves at once, whereas Mapsui animates the move over
        /// that many milliseconds.
        /// </summary>
        public void CenterOn(double x, double y, long duration = -1)
        {
            Viewport.CenterX = x;
            Viewport.CenterY = y;
            Changed();
        }

        public void ZoomToLevel(int level) => ZoomTo(ZoomLevelZeroResolution / Math.Pow(2, level));

        public void ZoomOut() => ZoomTo(Viewport.Resolution * 2);

        public void ZoomToBox(MRect box)
        {
            Viewport.CenterX = (box.MinX + box.MaxX) / 2;
            Viewport.CenterY = (box.MinY + box.MaxY) / 2;
            var width = Viewport.Width > 0 ? Viewport.Width : 256;
            var height = Viewport.Height > 0 ? Viewport.Height : 256;
            ZoomTo(Math.Max(Math.Abs(box.MaxX - box.MinX) / width, Math.Abs(box.MaxY - box.MinY) / height));
        }

        private void ZoomTo(double resolution)
        {
            Viewport.Resolution = resolution;
            Changed();
        }

        internal void SetSize(double width, double height)
        {
            Viewport.Width = width;
            Viewport.Height = height;
            Changed();
        }

        private void Changed() => ViewportChanged?.Invoke(this, new ViewportChangedEventArgs(Viewport));
    }

    public class MapEventArgs(MPoint worldPosition) : EventArgs
    {
        public MPoint WorldPosition { get; } = worldPosition;
    }

    public class LayerCollection : Collection<ILayer>
    {
        public void Add(ILayer layer, int index) => Insert(Math.Clamp(index, 0, Count), layer);
    }

    public class Map
    {
        public LayerCollection Layers { get; } = new();
        public Collection<IWidget> Widgets { get; } = [new Widgets.InfoWidgets.LoggingWidget(), new Widgets.InfoWidgets.PerformanceWidget()];
        public Navigator Navigator { get; } = new();

        public event EventHandler<MapEventArgs>? Tapped;

        internal void OnTapped(MPoint worldPosition) => Tapped?.Invoke(this, new MapEventArgs(worldPosition));
    }
}

namespace Mapsui.Extensions
{
    public static class MPointExtensions
    {
        public static MPoint ToMPoint(this (double x, double y) point) => new(point.x, point.y);
    }
}

namespace Mapsui.Projections
{
    public static class SphericalMercator
    {
        private const double Radius = 6378137;

        public static (double x, double y) FromLonLat(double lon, double lat) =>
            (Radius * lon * Math.PI / 180, Radius * Math.Log(Math.Tan(Math.PI / 4 + lat * Math.PI / 360)));

        public static (double lon, double lat) ToLonLat(double x, double y) =>
            (x / Radius * 180 / Math.PI, (2 * Math.Atan(Math.Exp(y / Radius)) - Math.PI / 2) * 180 / Math.PI);
    }
}

namespace Mapsui.Widgets
{
    public interface IWidget
    {
        bool Enabled { get; set; }
    }
}

namespace Mapsui.Widgets.InfoWidgets
{
    public class LoggingWidget : IWidget
    {
        public bool Enabled { get; set; } = true;
    }

    public class PerformanceWidget : IWidget
    {
        public bool Enabled { get; set; } = true;
    }
}

namespace Mapsui.Utilities
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>;
}
