/*
 * Loads its markup, then relays calendar block held and clicked events, with value, column, start
 * and end, to TestViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

using CommunityToolkit.Mvvm.ComponentModel;

using ObmeLor.Avalonia.Components;

namespace PRS.Avalonia;

public partial class TestView : UserControl
{
    public TestView()
    {
        InitializeComponent();

    }

    /// <summary>
    /// Events are ignored while DataContext is null or another type.
    /// </summary>
    private void Calendar_BlockHeld(object? sender, CalendarBlockEventArgs e)
    {
        (DataContext as TestViewModel)?.BlockHeld(e.Value, e.Column, e.Start, e.End);
    }

    private void Calendar_BlockClicked(object? sender, CalendarBlockEventArgs e)
    {
        (DataContext as TestViewModel)?.BlockClicked(e.Value, e.Column, e.Start, e.End);
    }

}
