/*
 * Shared base for screens, holding observable menu, back-button and transition state, and a back
 * command that defers to an overridable check. Activate starts a background loop that calls
 * OnRefresh and waits the returned interval between calls, until a call returns zero or the token
 * is cancelled. Deactivate cancels that loop and then runs the subclass's cleanup.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DialogHostAvalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Logging;

namespace ObmeLor.Avalonia;

public abstract partial class ViewModelBase : ObservableObject, IViewModelBase
{
    [ObservableProperty] private bool _backButtonVisible = true;
    [ObservableProperty] private AvaloniaMenuItemCollection _primaryMenu = new();
    [ObservableProperty] private AvaloniaMenuItemCollection _secondaryMenu;
    [ObservableProperty] private bool _reverseTransition;
    public bool ProgressVisible { get; set; }

    [RelayCommand]
    private void BackButtonPressed()
    {
        if (OnBackButtonPressed())
            Navigation.Back();
    }

    /// <summary>
    /// Returning false keeps the current screen, while the default navigates back.
    /// </summary>
    public virtual bool OnBackButtonPressed() => true;
    
    private CancellationTokenSource _cts = new();

    public Task Activate()
    {
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            TimeSpan result = await Refresh();
            while (result != TimeSpan.Zero)
            {
                if (token.IsCancellationRequested)
                    break;

                // The delay is not given the token, so a cancelled loop still waits out its
                // current interval before it exits.
                await Task.Delay(result);
                if (token.IsCancellationRequested == false)
                    result = await Refresh();
            }
        }, token);
        return OnActivated();
    }
    
    protected virtual Task OnActivated() => Task.CompletedTask;

    private async Task<TimeSpan> Refresh()
    {
        return await OnRefresh();
    }

    protected virtual async Task<TimeSpan> OnRefresh()
    {
        return TimeSpan.FromSeconds(30);
    }

    public async Task Deactivate()
    {
        await _cts.CancelAsync();
        _cts.Dispose();
        // A fresh source gives the next Activate an uncancelled token, while the old loop keeps
        // the cancelled one.
        _cts = new CancellationTokenSource();
        
        await OnDeactivated();
        
    }
    
    protected virtual Task OnDeactivated() => Task.CompletedTask;
}
