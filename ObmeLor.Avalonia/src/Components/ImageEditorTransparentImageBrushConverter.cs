/*
 * Draws a brush over a tiled light-gray checker pattern so its transparency stays visible; fully
 * opaque solid colors are returned as they are.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using ObmeLor.Avalonia.Converters;

namespace ObmeLor.Avalonia.Components;

public class ImageEditorTransparentImageBrushConverter: AbstractConverter<IBrush, IBrush>
{
    public static readonly ImageEditorTransparentImageBrushConverter Instance = new();

    protected override IBrush? Convert(IBrush value, object? parameter = null)
    {
        if (value is SolidColorBrush solid)
        {
            if (solid.Color.A == 255)
            {
                return solid;
            }
        }
        // Each tile covers 10x10 absolute units, matching the canvas, and repeats across the
        // filled area.
        var visualBrush = new VisualBrush
        {
            TileMode = TileMode.Tile,
            DestinationRect = new RelativeRect(0, 0, 10, 10, RelativeUnit.Absolute)
        };
        var canvas = new Canvas { Width = 10,  Height = 10 };

        var square1 = new Rectangle { Width = 5, Height = 5};
        var square2 = new Rectangle { Width = 5, Height = 5};

        // Square two sits at (5,5), diagonal to square one at (0,0), leaving two quadrants empty.
        Canvas.SetLeft(square2, 5);
        Canvas.SetTop(square2, 5);
        
        square1.Fill = new SolidColorBrush(Colors.LightGray, 1.0);
        square2.Fill = new SolidColorBrush(Colors.LightGray, 1.0);

        var inner = new Rectangle { Width = 10, Height = 10 };
        inner.Fill = value!;
        
        // Children paint in the order they are added, so the full-size inner rectangle goes last
        // to cover the squares.
        canvas.Children.Add(square1);
        canvas.Children.Add(square2);
        canvas.Children.Add(inner);

        visualBrush.Visual = canvas;
        return visualBrush;
    }
}
