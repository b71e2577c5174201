/*
 * A map imagery layer that builds tile URLs from the tile X, Y and zoom.
 */
using Syncfusion.UI.Xaml.Maps;

namespace ObmeLor.Wpf.DynamicGrid;

public class GoogleImageryLayer : ImageryLayer
{
    private GoogleImageryLayerType _type;
    protected override string GetUri(int X, int Y, int Scale)
    {
        // Any non-default Type selects the first URL pattern; the default value selects the
        // second.
        if (_type != default(GoogleImageryLayerType))
            return $"https://mt0.google.com/vt/lyrs=y&x={X}&y={Y}&z={Scale}";
        return $"https://mt1.google.com/vt/lyrs=m@221097413,3&x={X}&y={Y}&z={Scale}";
    }

    public GoogleImageryLayerType Type
    {
        get => _type;
        set => _type = value;
    }
}
