/*
 * Describes a grid style as five appearance values: font size, style, weight, background and
 * foreground.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid
{
    /// <summary>
    /// Adds a DependencyProperty getter for each of the five base properties, which lets a style
    /// target the matching WPF dependency properties.
    /// </summary>
    public interface IDynamicGridStyle : IBaseDynamicGridStyle
    {
        DependencyProperty FontSizeProperty { get; }
        DependencyProperty FontStyleProperty { get; }
        DependencyProperty FontWeightProperty { get; }
        DependencyProperty BackgroundProperty { get; }
        DependencyProperty ForegroundProperty { get; }
    }

    public interface IBaseDynamicGridStyle
    {
        double FontSize { get; set; }
        FontStyle FontStyle { get; set; }
        FontWeight FontWeight { get; set; }
        Brush Background { get; set; }
        Brush Foreground { get; set; }
    }
}
