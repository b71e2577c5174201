/*
 * Returns true for a non-empty array and false for a null or empty one, and Inverted swaps both
 * results.
 */
using System.Linq;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;

public class ByteArrayToBooleanConverter : AbstractConverter<byte[],bool>
{
    public bool Inverted { get; set; }
    protected override bool Convert(byte[] value, object parameter = null)
    {
        if (value == null || value.Any() == false)
            return Inverted;
        return !Inverted;
    }
}
