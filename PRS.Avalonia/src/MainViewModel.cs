using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using PRS.Avalonia.Login;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia;

/// <summary>
/// The shell around every page: it follows Navigation, shows the current page with its title and
/// menus, and starts at the login page.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    public MainViewModel()
    {
        Navigation.CurrentViewModelChanging += (@base, direction) => ReverseTransition = direction == ObmeLor.Avalonia.Router.RouterDirection.Backward;

        Navigation.CurrentViewModelChanged += viewModel =>
        {
            Content?.Deactivate();
            Content = viewModel as ViewModelBase;
            if (Content is null)
                return;

            Title = (Content as IModuleViewModel)?.GetTitle() ?? "PRS";
            if (Content is IModuleViewModel module)
                module.OnTitleChanged += title => { if (Content == module) Title = title; };

            PrimaryMenu = Content.PrimaryMenu;
            SecondaryMenu = Content.SecondaryMenu;
            BackButtonVisible = Content.BackButtonVisible;

            _ = Content.Activate();
        };

        Navigation.Reset<LoginViewModel>();
    }

    [ObservableProperty] private ViewModelBase? _content;

    [ObservableProperty] private string _title = "PRS";
}
