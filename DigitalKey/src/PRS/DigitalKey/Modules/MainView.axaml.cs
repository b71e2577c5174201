/*
 * Hosts the main view; when a content transition finishes, it clears the view model's
 * reverse-transition flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace PRS.DigitalKey.Modules;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
    }

    private void TransitioningContentControl_OnTransitionCompleted(object? sender,
        TransitionCompletedEventArgs e)
    {
        // Does nothing when DataContext is null or is not a MainViewModel.
        if (DataContext is MainViewModel vm) vm.ReverseTransition = false;
    }
}
