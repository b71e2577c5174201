// Stand-in for Mapsui's layers and features (a map renderer is not rebuilt here): layers hold
// their features and styles; the OpenStreetMap tile layer fetches no tiles.
using Mapsui.Styles;

namespace Mapsui.Layers
{
    public interface IFeature
    {
        ICollection<IStyle> Styles { get; }
        object? this[string key] { get; set; }
    }

    public interface ILayer
    {
        string Name { get; set; }
    }

    public class PointFeature(double x, double y) : IFeature
    {
        private readonly Dictionary<string, object?> _fields = new();

        public MPoint Point { get; } = new(x, y);
        public ICollection<IStyle> Styles { get; set; } = new List<IStyle>();
        public object? Data { get; set; }

        public object? this[string key]
        {
            get => _fields.GetValueOrDefault(key);
            set => _fields[key] = value;
        }
    }

    public class MemoryLayer : ILayer
    {
        public string Name { get; set; } = "";
        public IEnumerable<IFeature> Features { get; set; } = [];
        public IStyle? Style { get; set; }
    }
}

namespace Mapsui.Tiling.Layers
{
    public class TileLayer : Mapsui.Layers.ILayer
    {
        public string Name { get; set; } = "OpenStreetMap";
    }
}

namespace Mapsui.Tiling
{
    public static class OpenStreetMap
    {
        public static Layers.TileLayer CreateTileLayer() => new();
    }
}
