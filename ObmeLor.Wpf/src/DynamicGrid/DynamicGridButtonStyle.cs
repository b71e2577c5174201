/*
 * Provides one shared rounded button Style, read from application resources or, failing that, from
 * the library's theme dictionary.
 */
using System;

using System.Windows;

namespace ObmeLor.DynamicGrid;

public static class DynamicGridButtonStyle
{
    private const string Key = "DynamicGrid.RoundedButton";

    private static Style Resolve()
    {
        if (Application.Current?.TryFindResource(Key) is Style s)
            return s;

        var dict = new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/ObmeLor.Wpf;component/Themes/main.xaml", UriKind.Absolute)
        };
        return (Style)dict[Key];
    }

    /// <summary>
    /// Resolved once, when the type is initialised, and shared by every caller.
    /// </summary>
    public static readonly Style Rounded = Resolve();
}
