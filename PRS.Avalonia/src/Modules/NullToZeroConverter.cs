/*
 * Casts a double to a nullable decimal and back; a null decimal becomes zero when turned back into
 * a double.
 */
using ObmeLor.Avalonia.Converters;
using System;

namespace PRS.Avalonia.Modules
{
    public class NullToZeroConverter : AbstractConverter<double, decimal?>
    {
        protected override decimal? Convert(double value, object? parameter = null)
        {
            return (decimal)value;
        }

        protected override double Deconvert(decimal? value, object? parameter = null)
        {
            if (value.HasValue)
            {
                return (double)value.Value;
            }
            // Null gives 0, not an error.
            return 0;
        }
    }
}
