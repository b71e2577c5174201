/*
 * Marks the popup as closed and closes the current dialog session; RequestClose takes the same
 * path through Close.
 */
using Avalonia.Animation;
using DialogHostAvalonia;

namespace ObmeLor.Avalonia;

public abstract class PopupViewModel : ViewModelBase, IPopupViewModel
{
    public bool IsClosed { get; private set; }
    
    public void Close()
    {
        IsClosed = true;
        
        DialogHost.GetDialogSession(null)?.Close();
    }
    
    public void RequestClose()
        => Close();
}
