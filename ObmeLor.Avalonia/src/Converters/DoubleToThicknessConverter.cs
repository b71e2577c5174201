using System;
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;

namespace ObmeLor.Avalonia.Converters;

public partial class DoubleToThicknessConverter : AbstractConverter<double?, Thickness>
{
    /// <summary>
    /// Ratio starts at 0, so every result is zero until it is set.
    /// </summary>
    [ObservableProperty]
    private double _ratio;
        
    /// <summary>
    /// A value gives a uniform thickness of value × Ratio. Null scales a Thickness parameter per
    /// side, and otherwise gives zero thickness.
    /// </summary>
    protected override Thickness Convert(double? value, object parameter = null)
    {
        if (value.HasValue == false)
        {
            // Multiply all Left/Top/Right/Bottom margin values by the ratio.
            if (parameter is Thickness thickness)
            {
                return new Thickness(thickness.Left * Ratio, thickness.Top * Ratio, thickness.Right * Ratio, thickness.Bottom * Ratio);
            }

            return default;
        }

        // Multiply the supplied double value by the ratio.
        return new Thickness(value.Value * Ratio);
    }
}
