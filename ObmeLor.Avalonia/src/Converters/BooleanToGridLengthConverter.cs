/*
 * Picks TrueValue or FalseValue. By default true gives a star-sized length that fills the
 * available space, and false gives zero, which collapses the row or column.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Converters;

public class BooleanToGridLengthConverter : AbstractConverter<bool, GridLength>
{
    public GridLength TrueValue { get; set; }
    public GridLength FalseValue { get; set; }

    protected override GridLength Convert(bool value, object parameter = null)
    {
        if (!value)
        {
            return FalseValue;
        }

        return TrueValue;
    }

    public BooleanToGridLengthConverter()
    {
        TrueValue = GridLength.Star;
        FalseValue = new GridLength(0);
    }
}
