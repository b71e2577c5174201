/*
 * Converts a bool to a brush by returning the True or False property; an unset property yields
 * null and the parameter is ignored.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PRS.Avalonia.Modules;

public class BoolToColourConverter : ObmeLor.Avalonia.Converters.AbstractConverter<bool, IBrush>
{
    public IBrush True { get; set; }
    public IBrush False { get; set; }

    protected override IBrush Convert(bool value, object parameter = null)
    {
        return value ? True : False;
    }
}
