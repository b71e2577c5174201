/*
 * Converts the dock side of a tab strip into a header margin that places Padding on the side
 * facing the content.
 */
using Avalonia;
using Avalonia.Controls;
using ObmeLor.Avalonia.Converters; 

namespace ObmeLor.Avalonia.Theme.Classes;

public class TabItemHeaderMarginConverter : AbstractConverter<Dock, Thickness>
{
    protected override Thickness Convert(Dock value, object parameter = null)
    {
        // Right, and any other value, falls through to a left margin. With Padding 2, Dock.Top
        // yields Thickness(0,0,0,2).
        return value switch
        {
            Dock.Top => new Thickness(0, 0, 0, Padding),
            Dock.Bottom => new Thickness(0, Padding, 0, 0),
            Dock.Left => new Thickness(0, 0, Padding, 0),
            _ => new Thickness(Padding, 0, 0, 0)
        };
    }

    public double Padding { get; set; } = 2;
}
