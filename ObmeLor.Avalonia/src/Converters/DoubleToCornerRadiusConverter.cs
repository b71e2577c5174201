using System;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

public partial class DoubleToCornerRadiusConverter : AbstractConverter<double?, CornerRadius>
{
    /// <summary>
    /// Ratio starts at 0, so every result is zero until it is set.
    /// </summary>
    [ObservableProperty]
    private double _ratio;
        
    /// <summary>
    /// A value gives a uniform radius of value × Ratio. Null scales a CornerRadius parameter per
    /// corner, and otherwise gives zero radii.
    /// </summary>
    protected override CornerRadius Convert(double? value, object parameter = null)
    {
        if (value.HasValue == false)
        {
            // Multiply all corner radius values by the ratio.
            if (parameter is CornerRadius radius)
            {
                return new CornerRadius(radius.TopLeft * Ratio, radius.TopRight * Ratio, radius.BottomRight * Ratio, radius.BottomLeft * Ratio);
            }

            return default;
        }

        // Multiply the supplied double value by the ratio.
        return new CornerRadius(value.Value * Ratio);
    }
}
