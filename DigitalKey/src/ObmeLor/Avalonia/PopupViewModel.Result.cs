/*
 * Adds a typed result to a popup: Close stores the value before closing the dialog, and GetResult
 * returns it afterwards.
 */
using Avalonia.Animation;
using DialogHostAvalonia;

namespace ObmeLor.Avalonia;

public abstract class PopupViewModel<TResult> : PopupViewModel, IPopupViewModel<TResult>
{
    private TResult? _result;
    public TResult? GetResult() => _result ?? default;

    public void Close(TResult? result)
    {
        _result = result;
        
        Close();
    }
}
