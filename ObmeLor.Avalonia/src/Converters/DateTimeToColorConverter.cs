using System;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;

/// <summary>
/// Returns the Expired brush for dates strictly before Threshold, or before the local current time
/// when no Threshold is set. A date equal to the threshold gets Current.
/// </summary>
public class DateTimeToColorConverter : AbstractConverter<DateTime, IBrush>
{
    public DateTime? Threshold { get; set; } = null;
    public IBrush Expired { get; set; }
    public IBrush Current { get; set; }

    protected override IBrush Convert(DateTime value, object parameter = null)
    {
        var time = Threshold ?? DateTime.Now;
        return value < time ? Expired : Current;
    }
}
