using System.Windows;
using System.Windows.Interop;
using Forms = System.Windows.Forms;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// The monitor a window or point is on, with its working area (the screen less the task bar).
/// </summary>
public class WpfScreen
{
    private readonly Forms.Screen _screen;

    private WpfScreen(Forms.Screen screen)
    {
        _screen = screen;
    }

    public static WpfScreen GetScreenFrom(Window window) => new(Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle));

    public static WpfScreen GetScreenFrom(Point point) => new(Forms.Screen.FromPoint(new System.Drawing.Point((int)point.X, (int)point.Y)));

    public Rect WorkingArea => new(_screen.WorkingArea.X, _screen.WorkingArea.Y, _screen.WorkingArea.Width, _screen.WorkingArea.Height);
}
