// Stand-in for Mapsui.Avalonia's MapControl (a map renderer is not rebuilt here): a plain control
// that holds a Map, keeps its viewport at the control's size and reports taps in world
// coordinates; it draws no tiles or features.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;

namespace Mapsui.UI.Avalonia;

public class MapControl : Control
{
    public Map Map { get; set; } = new();

    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        Map.Navigator.SetSize(e.NewSize.Width, e.NewSize.Height);
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        var position = e.GetPosition(this);
        Map.OnTapped(Map.Navigator.Viewport.ScreenToWorld(position.X, position.Y));
    }
}
