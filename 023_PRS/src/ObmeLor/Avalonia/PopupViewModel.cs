using Avalonia.Animation;
using DialogHostAvalonia;

namespace ObmeLor.Avalonia;

public abstract class PopupViewModel : ViewModelBase, IPopupViewModel
{
    public bool IsClosed { get; private set; }
    
    public void Close()
    {
        IsClosed = true;
        
        var session = DialogHost.GetDialogSession(null);
        session?.Close();
    }
    
    public void RequestClose()
        => Close();
}
