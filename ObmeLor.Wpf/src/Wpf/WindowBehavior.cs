using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ObmeLor.WPF;

/// <summary>
/// Attached window options. HideCloseButton removes the title bar's system menu, and with it the
/// close button, once the window has a handle.
/// </summary>
public static class WindowBehavior
{
    private const int GWL_STYLE = -16;
    /// <summary>
    /// Clearing this style bit removes the system menu and the title-bar buttons that go with it.
    /// </summary>
    private const int WS_SYSMENU = 0x80000;

    [DllImport("user32.dll")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public static readonly DependencyProperty HideCloseButtonProperty = DependencyProperty.RegisterAttached(
        "HideCloseButton", typeof(bool), typeof(WindowBehavior), new PropertyMetadata(false, OnHideCloseButtonChanged));

    public static bool GetHideCloseButton(Window window) => (bool)window.GetValue(HideCloseButtonProperty);

    public static void SetHideCloseButton(Window window, bool value) => window.SetValue(HideCloseButtonProperty, value);

    private static void OnHideCloseButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Window window)
            return;
        var handle = new WindowInteropHelper(window).Handle;
        // Without a handle yet, the style is applied on SourceInitialized. Each early change adds
        // a handler, and Apply reads the current value, so the last value wins.
        if (handle == IntPtr.Zero)
            window.SourceInitialized += (o, args) => Apply(window);
        else
            Apply(window);
    }

    private static void Apply(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var style = GetWindowLong(handle, GWL_STYLE);
        // True clears the bit and false sets it; all other style bits stay as they were.
        SetWindowLong(handle, GWL_STYLE, GetHideCloseButton(window) ? style & ~WS_SYSMENU : style | WS_SYSMENU);
    }
}
