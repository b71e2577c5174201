/*
 * Holds a button label and an optional command, with change-notifying Text and Command properties
 * generated by the toolkit.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PRS.Avalonia.Components;

public partial class SelectionViewButton : ObservableObject
{
    [ObservableProperty]
    private string _text = "";

    [ObservableProperty]
    private ICommand? _command;
}
