/*
 * Converts colour text into a brush for bindings, and turns a solid brush back into hex text.
 * Convert returns the Empty brush, or white when Empty is unset, for blank text or text that
 * ToBrush cannot read. ToBrush tries Avalonia's colour parser first and, if that throws, looks the
 * text up as a named System.Drawing colour.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace ObmeLor.Avalonia.Converters;

public class StringToColorConverter: IValueConverter
{
    public IBrush? Color { get; set; }
    
    public IBrush? Empty { get; set; }
    
    public bool ReverseConvert { get; set; }
    
    public object? Convert(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        if (string.IsNullOrWhiteSpace(value?.ToString()))
            return Empty ?? Brushes.White;
        var brush = ToBrush(value.ToString());
        return brush ?? Empty ?? Brushes.White;
    }

    public object ConvertBack(object? value, Type targetType, object parameter, CultureInfo culture)
    {
        // Converting back is not supported and always throws.
        throw new InvalidOperationException();
    }

    public static IBrush? ToBrush(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        try
        {
            return SolidColorBrush.Parse(text.ToString());
        }
        catch (Exception ex)
        {
            // FromName does not throw for an unknown name, so IsKnownColor is what separates real
            // colour names from other text.
            var color = System.Drawing.Color.FromName(text.ToString()!);
            if (!color.IsKnownColor)
                return null;
            try
            {
                return new SolidColorBrush(global::Avalonia.Media.Color.FromArgb(color.A, color.R, color.G, color.B));
            }
            catch
            {
                // Fall through the error handling
            }
        }
        return null;
    }

    public static string? ToString(IBrush brush)
    {
        if (brush is not SolidColorBrush scb)
            return null;
        // Formats the colour as #AARRGGBB with two uppercase hex digits per channel; for example,
        // opaque red gives #FFFF0000. A brush that is not solid gives null.
        return $"#{scb.Color.A:X2}{scb.Color.R:X2}{scb.Color.G:X2}{scb.Color.B:X2}";
    }
}
