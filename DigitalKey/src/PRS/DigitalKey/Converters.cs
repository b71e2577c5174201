/*
 * Value converters mapping a nullable status byte to a brush and an enabled state.
 */
using Avalonia.Media;
using ObmeLor.Avalonia.Converters;

namespace PRS.DigitalKey;

public class DigitalKeyStatusColorConverter : AbstractConverter<byte?, IBrush>
{
    protected override IBrush Convert(byte? value, object? parameter = null)
    {
        // Null counts as zero, so null or 0 gives Red.
        return value.GetValueOrDefault() != 0 
            ? Brushes.LightGreen 
            : Brushes.Red;
    }
}

public class DigitalKeyStatusEnabledConverter : AbstractConverter<byte?, bool>
{
    protected override bool Convert(byte? value, object? parameter = null)
    {
        // Enabled whenever a value exists, including 0.
        return value != null;
    }
}
