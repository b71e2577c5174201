/*
 * An option-picker dialog. Its view model holds a title and a list of option strings, and
 * selecting an option stores that string as the dialog result.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public partial class OptionDialog: UserControl, IAvaloniaDialog
{
    
    public OptionDialog()
    {
        InitializeComponent();
    }
}

public partial class OptionDialogViewModel
{
    public string Title { get; set; } = "";
    
    /// <summary>
    /// Starts empty, so the list can be bound before any options are added.
    /// </summary>
    public ObservableCollection<string> Options { get; set;  } = new();
    
    public IRelayCommand<string> SelectCommand { get; set; }
    public IRelayCommand CancelCommand { get; set; }

    public OptionDialogViewModel()
    {
        SelectCommand = new RelayCommand<string>(option =>
        {
            OptionDialogResult = option;
        });
    }
}
