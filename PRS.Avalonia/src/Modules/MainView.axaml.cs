using Avalonia.Controls;
using ObmeLor.Avalonia;

namespace PRS.Avalonia.Modules;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Navigation holds every other page change until the slide has ended.
    /// </summary>
    private void TransitioningContentControl_OnTransitionCompleted(object? sender, TransitionCompletedEventArgs e)
    {
        Navigation.EndTransition();
        if (DataContext is MainViewModel vm)
            vm.ReverseTransition = false;
    }
}
