/*
 * Base popup view model that holds a typed result and closes the open DialogHost session once a
 * result is set. Navigation.Popup checks IsClosed to decide whether tap-away dismissal is
 * cancelled, and reads GetResult after the dialog ends.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DialogHostAvalonia;
using ObmeLor.Avalonia.Components;

namespace ObmeLor.Avalonia;

public class BasePopupViewModel<TResult> : ObservableObject, IPopupViewModel<TResult>, IViewModelBase
{
    protected TResult? _result;

    public bool IsClosed { get; private set; }
    public TResult? GetResult() => _result;
    
    public void Close(TResult result)
    {
        _result = result;
        IsClosed = true;
        
        DialogHost.GetDialogSession()?.Close();
    }
    
    /// <summary>
    /// Closing with default means that, for a nullable TResult, a back-button close yields a null
    /// popup result.
    /// </summary>
    public void RequestClose() => Close(default!); //back button pressed

    public virtual Task Activate() => Task.CompletedTask;

    public virtual Task Deactivate() => Task.CompletedTask;

    public virtual bool OnBackButtonPressed() => true;

    public AvaloniaMenuItemCollection PrimaryMenu { get; set; } = new AvaloniaMenuItemCollection();

    public AvaloniaMenuItemCollection SecondaryMenu { get; set; } = new AvaloniaMenuItemCollection();

    public bool BackButtonVisible { get; set; }

    public bool ProgressVisible { get; set; }

}
