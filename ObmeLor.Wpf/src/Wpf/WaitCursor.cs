using System;
using System.Windows;
using System.Windows.Input;

namespace ObmeLor.WPF;

/// <summary>
/// Shows the wait cursor until disposed: on the element given, or over the whole application when
/// none is.
/// </summary>
public class WaitCursor : IDisposable
{
    private readonly FrameworkElement? _element;
    private readonly Cursor? _previous;

    public WaitCursor(FrameworkElement? element = null)
    {
        _element = element;
        if (_element is not null)
        {
            _previous = _element.Cursor;
            _element.Cursor = Cursors.Wait;
        }
        else
        {
            _previous = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }
    }

    public void Dispose()
    {
        if (_element is not null)
            _element.Cursor = _previous;
        else
            Mouse.OverrideCursor = _previous;
    }
}
