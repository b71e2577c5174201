/*
 * Maps a status byte to a brush: any value above zero gives light green, while zero or null falls
 * through to red.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using ObmeLor.Avalonia.Converters;

namespace PRS.Avalonia.Modules
{
    public class DigitalKeyStatusColorConverter : AbstractConverter<byte?, IBrush>
    {
        protected override IBrush Convert(byte? value, object? parameter = null)
        {
            return value switch
            {
                > 0 => Brushes.LightGreen,
                _ => Brushes.Red
            };
        }
    }
}
