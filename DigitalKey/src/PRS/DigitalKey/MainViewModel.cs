/*
 * Hosts the current screen. On each navigation it deactivates the old content, adopts the new view
 * model's menus and back-button visibility, and activates it. The constructor then resets
 * navigation to the key list.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;

namespace PRS.DigitalKey;

public partial class MainViewModel : ViewModelBase
{
    public MainViewModel()
    {
        Navigation.CurrentViewModelChanging += (@base, direction) => ReverseTransition = direction == ObmeLor.Avalonia.Router.RouterDirection.Forward;

        Navigation.CurrentViewModelChanged += viewModel =>
        {
            Content?.Deactivate();
            Content = viewModel as ViewModelBase;

            Title = "PRS Digital Key";

            PrimaryMenu = viewModel.PrimaryMenu;
            SecondaryMenu = viewModel.SecondaryMenu;
            BackButtonVisible = viewModel.BackButtonVisible;

            // The returned task is not awaited, so activation runs on without blocking the
            // handler.
            viewModel.Activate();
        };

        Navigation.Reset<DigitalKeysViewModel>();
    }

    [ObservableProperty] private ViewModelBase _content;

    [ObservableProperty] private string _title;
}
