/*
 * A text entry dialog whose view model holds a title, the text and a multiline flag. Its commands
 * set the dialog result: Cancel stores null, and OK stores the current Text, which is also null if
 * it was never set.
 */
using Avalonia.Controls;
using Avalonia.Input;
using ObmeLor.Avalonia.Keyboard;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia.Platform;

namespace ObmeLor.Avalonia.Dialogs;

public partial class TextDialog : UserControl, IAvaloniaDialog
{
    public TextDialog()
    {
        InitializeComponent();
    }
}

public partial class TextDialogViewModel
{
    public const string PROMPT = "__prompt__";
    public const string CLIPBOARD = "__clipboard__";
    
    public string Title { get; set; } = "";
    public string? Text { get; set; }
    public bool Multiline { get; set; }
    
    public IRelayCommand CancelCommand { get; set; }
    public IRelayCommand OKCommand { get; set; }

    public TextDialogViewModel()
    {
        CancelCommand = new RelayCommand(() =>
        {
            TextDialogResult = null;
        });
        OKCommand = new RelayCommand(() =>
        {
            TextDialogResult = Text;
        });
    }
}
