/*
 * Extracts the colour of a SolidColorBrush and gives default(Color) for null or any other brush
 * type.
 */
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;


public class BrushToColorConverter : AbstractConverter<Brush,Color>
{
    protected override Color Convert(Brush value, object parameter = null)
    {
        if (value is not SolidColorBrush brush)
            return default;
        
        return brush.Color;
    }

    protected override Brush Deconvert(Color value, object parameter = null)
    {
        // Reverse conversion wraps the colour in a new solid brush with opacity 1.
        return new SolidColorBrush(value, 1);
    }

    /// <summary>
    /// A shared static instance that can be referenced directly.
    /// </summary>
    public static BrushToColorConverter Instance = new BrushToColorConverter();
}
