/*
 * Turns a timestamp into one of two brushes set at initialization: Set for a non-empty DateTime,
 * Empty otherwise.
 */
using System;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid
{
    public class TimeStampToBrushConverter : ObmeLor.WPF.AbstractConverter<DateTime, Brush>
    {
        public Brush Empty { get; init; } = null!;
        public Brush Set { get; init; } = null!;

        public override Brush Convert(DateTime value)
        {
            // Whether a DateTime counts as empty is decided by CoreUtils.IsEmpty, not here.
            if (!CoreUtils.IsEmpty(value))
            {
                return Set;
            }
            return Empty;
        }
    }
}
