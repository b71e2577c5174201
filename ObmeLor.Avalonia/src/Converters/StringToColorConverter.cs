/*
 * Returns the Empty brush for null, empty or whitespace text and the Color brush for any other
 * text.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;

public class StringToColorConverter: AbstractConverter<string, IBrush>
{
    public IBrush Empty { get; set; }
    public IBrush Color { get; set; }
    
    protected override IBrush Convert(string value, object? parameter = null)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Empty;
        return Color;
    }
}
