/*
 * Enables a control whenever a status byte is present, zero included.
 */
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules;

public class DigitalKeyStatusEnabledConverter : AbstractConverter<byte?, bool>
{
    protected override bool Convert(byte? value, object? parameter = null)
    {
        return value != null;
    }
}
