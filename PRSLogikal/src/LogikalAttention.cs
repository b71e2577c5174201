using System;
using System.Runtime.InteropServices;

namespace PRSLogikal;

/// <summary>
/// Flashes a window's taskbar button until stopped, so the user sees that Logikal waits on a
/// dialog under that window.
/// </summary>
public static class LogikalAttention
{
    /// <summary>
    /// Sequential layout with these five fields in this order matches the Win32 FLASHWINFO that
    /// FlashWindowEx reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize;
        public nint hwnd;
        public uint dwFlags;
        public uint uCount;
        public uint dwTimeout;
    }

    [DllImport("user32.dll")]
    private static extern bool FlashWindowEx(ref FLASHWINFO info);

    private const uint FLASHW_STOP = 0;
    private const uint FLASHW_ALL = 3;
    private const uint FLASHW_TIMER = 4;

    /// <summary>
    /// Only one window is tracked. A second Start replaces the handle, and Stop then stops only
    /// that window.
    /// </summary>
    private static nint _handle;

    public static void Start(nint handle)
    {
        _handle = handle;
        Flash(FLASHW_ALL | FLASHW_TIMER);
    }

    public static void Stop()
    {
        // Flash is sent before the handle is cleared, because Flash does nothing once the handle
        // is 0.
        Flash(FLASHW_STOP);
        _handle = 0;
    }

    private static void Flash(uint flags)
    {
        // A zero handle, or any OS other than Windows, makes Start and Stop no-ops.
        if (_handle == 0 || !OperatingSystem.IsWindows())
            return;
        var info = new FLASHWINFO { hwnd = _handle, dwFlags = flags, uCount = uint.MaxValue };
        // FlashWindowEx requires cbSize to hold the struct's own size.
        info.cbSize = (uint)Marshal.SizeOf(info);
        FlashWindowEx(ref info);
    }
}
