using Avalonia.Headless.XUnit;
using ObmeLor.Avalonia.Router;
using Xunit;

namespace ObmeLor.Avalonia.Tests;

/// <summary>
/// Bare page view models for the navigation test.
/// </summary>
public class FirstPageViewModel : BasePopupViewModel<int>;
public class SecondPageViewModel : BasePopupViewModel<int>;

public class NavigationTests
{
    [AvaloniaFact]
    public void PagesGoForwardAndBackThroughTheHistory()
    {
        var shown = new List<(string, RouterDirection)>();
        RouterDirection direction = default;
        // The direction arrives in Changing, before Changed, so each shown page is paired with its
        // own direction.
        Navigation.CurrentViewModelChanging += (_, d) => direction = d;
        Navigation.CurrentViewModelChanged += page => shown.Add((page!.GetType().Name, direction));

        Navigation.Reset<FirstPageViewModel>();
        Navigation.Navigate<SecondPageViewModel>(page => page.BackButtonVisible = true);
        // Each move is ended before the next, as a finished page transition would end it.
        Navigation.EndTransition();
        Navigation.Back();
        Navigation.EndTransition();
        Navigation.Back(); // nothing beneath the first page

        // The last Back adds no entry, so only three pages are shown.
        Assert.Equal(new[]
        {
            ("FirstPageViewModel", RouterDirection.Forward),
            ("SecondPageViewModel", RouterDirection.Forward),
            ("FirstPageViewModel", RouterDirection.Backward)
        }, shown);
    }
}
