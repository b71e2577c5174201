using System;
using Avalonia.Collections;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ObmeLor.Avalonia.Converters;

/// <summary>
/// Picks the True or False brush and returns a copy whose opacity is the brush's own opacity
/// multiplied by the converter's Opacity. Solid, linear, radial and image brushes are copied this
/// way. Any other brush, including a null one, is returned unchanged.
/// </summary>
public class BooleanToColorConverter : AbstractConverter<bool, IBrush>
{
    /// <summary>
    /// At the default of 1.0, each copied brush keeps its original opacity.
    /// </summary>
    public double Opacity { get; set; } = 1.0;
    public IBrush False { get; set; }
    public IBrush True { get; set; }

    protected override IBrush Convert(bool value, object parameter = null)
    {
        if (!value)
        {
            return CloneBrushWithOpacity(False, Opacity);
        }

        return CloneBrushWithOpacity(True, Opacity);
    }

    private IBrush CloneBrushWithOpacity(IBrush value, double opacity)
    {
        // Out-of-range settings are pinned to the valid range, so 1.5 acts as 1.0 and -0.2 as 0.0.
        opacity = Math.Clamp(opacity, 0.0, 1.0);

        switch (value)
        {
            case ImmutableSolidColorBrush solidColor:
                // For example, a brush opacity of 0.8 combined with an Opacity of 0.5 gives 0.4.
                // The immutable copy is built with no transform.
                return new ImmutableSolidColorBrush(
                    solidColor.Color,
                    opacity: solidColor.Opacity * opacity,
                    transform: null);

            case SolidColorBrush solidColor:
                return new SolidColorBrush(
                    solidColor.Color,
                    opacity: solidColor.Opacity * opacity);

            case LinearGradientBrush linearGradient:
                LinearGradientBrush newLinear = new()
                {
                    StartPoint = linearGradient.StartPoint,
                    EndPoint = linearGradient.EndPoint,
                    SpreadMethod = linearGradient.SpreadMethod,
                    GradientStops = CloneGradientStops(linearGradient.GradientStops, opacity),
                    Transform = linearGradient.Transform,
                    Opacity = linearGradient.Opacity * opacity
                };
                return newLinear;

            case RadialGradientBrush radialGradient:
                RadialGradientBrush newRadial = new()
                {
                    Center = radialGradient.Center,
                    GradientOrigin = radialGradient.GradientOrigin,
                    Radius = radialGradient.Radius,
                    SpreadMethod = radialGradient.SpreadMethod,
                    GradientStops = CloneGradientStops(radialGradient.GradientStops, opacity),
                    Transform = radialGradient.Transform,
                    Opacity = radialGradient.Opacity * opacity
                };
                return newRadial;

            case ImageBrush imageBrush:
                // Copies the image source, alignment, stretch, tiling and both rectangles, and
                // scales the opacity in the same way as the other brushes.
                ImageBrush newImage = new()
                {
                    Source = imageBrush.Source,
                    AlignmentX = imageBrush.AlignmentX,
                    AlignmentY = imageBrush.AlignmentY,
                    Stretch = imageBrush.Stretch,
                    TileMode = imageBrush.TileMode,
                    DestinationRect = imageBrush.DestinationRect,
                    SourceRect = imageBrush.SourceRect,
                    Opacity = imageBrush.Opacity * opacity,
                };
                return newImage;

            default:
                // Brush types not listed above, and null, come back as the same instance, so
                // Opacity has no effect on them.
                return value;
        }
    }

    /// <summary>
    /// Builds a new collection of new GradientStop objects with the same colour and offset, so the
    /// copy never shares stops with the source brush.
    /// </summary>
    private GradientStops CloneGradientStops(GradientStops stops, double opacity)
    {
        GradientStops clonedStops = new GradientStops();
        foreach (var stop in stops)
        {
            clonedStops.Add(new GradientStop(stop.Color, stop.Offset));
        }
        return clonedStops;
    }
}
