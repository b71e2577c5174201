/*
 * Makes solid-color brushes fully opaque while keeping their red, green and blue channels; other
 * brush kinds are returned unchanged.
 */
using Avalonia.Media;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Components;

public class ImageEditorRemoveOpacityConverter: AbstractConverter<IBrush, IBrush>
{
    public static readonly ImageEditorRemoveOpacityConverter Instance = new();
    
    protected override IBrush? Convert(IBrush value, object? parameter = null)
    {
        if (value is SolidColorBrush solid)
        {
            // Alpha 255 means opaque, so a half-transparent red becomes solid red.
            return new SolidColorBrush(new Color(255, solid.Color.R, solid.Color.G, solid.Color.B));
        }
        return value;
    }
}
