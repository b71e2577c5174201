/*
 * Maps a bool to one of two settable integers, which the constructor sets to 1 for true and 0 for
 * false.
 */
using Avalonia.Controls;

namespace ObmeLor.Avalonia.Converters;

public class BoolToIntegerConverter : AbstractConverter<bool, int>
{
    public int TrueValue { get; set; }
    public int FalseValue { get; set; }

    protected override int Convert(bool value, object parameter = null)
    {
        if (!value)
        {
            return FalseValue;
        }

        return TrueValue;
    }

    public BoolToIntegerConverter()
    {
        TrueValue = 1;
        FalseValue = 0;
    }
}
