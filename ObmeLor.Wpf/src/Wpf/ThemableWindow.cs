/*
 * Two window base classes, a standard WPF window and a Syncfusion chromeless window, each reading
 * ThemeManager's workspace background brush once, at construction.
 */
using System.Windows;
using ObmeLor.WPF.Themes;
using Syncfusion.Windows.Shared;

namespace ObmeLor.Wpf;

public class ThemableWindow : Window
{
    public ThemableWindow()
    {
        Background = ThemeManager.WorkspaceBackgroundBrush;
    }
}

public class ThemableChromelessWindow : ChromelessWindow
{
    public ThemableChromelessWindow()
    {
        Background = ThemeManager.WorkspaceBackgroundBrush;
    }
}
