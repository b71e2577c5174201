/*
 * A numeric entry dialog whose view model edits its text through shared keypad helpers. Each
 * keypad command hands the text field by reference to TextDialog.TextHelpers, which adds a key, a
 * decimal point or a minus sign, or removes the last key. The view model also holds the dialog
 * title.
 */
using Avalonia.Controls;
using ObmeLor.Avalonia.Keyboard;
using CommunityToolkit.Mvvm.Input;

namespace ObmeLor.Avalonia.Dialogs;

public partial class DoubleDialog: UserControl, IAvaloniaDialog
{
    public DoubleDialog()
    {
        InitializeComponent();
    }
}

public partial class DoubleDialogViewModel
{
    public string Title { get; set; } = "";
    public string? Text { get; set; }
    
    public IRelayCommand<object> NegativePressedCommand { get; set; }
    public IRelayCommand<object> KeyPressedCommand { get; set; }
    public IRelayCommand<object> BackPressedCommand { get; set; }
    public IRelayCommand<object> DecimalPressedCommand { get; set; }
    public IRelayCommand CancelCommand { get; set; }
    public IRelayCommand OkCommand { get; set; }

    public DoubleDialogViewModel()
    {
        NegativePressedCommand = new RelayCommand<object>(obj =>
        {
            // The helpers take the field by reference and update it in place.
            TextDialog.TextHelpers.PushNegative(ref _Text);
        });
        KeyPressedCommand = new RelayCommand<object>(obj =>
        {
            // The command parameter is the pressed key, passed on to PushKey unchanged.
            TextDialog.TextHelpers.PushKey(obj, ref _Text);
        });
        BackPressedCommand = new RelayCommand<object>(obj =>
        {
            TextDialog.TextHelpers.PopKey(ref _Text);
        });
        DecimalPressedCommand = new RelayCommand<object>(obj =>
        {
            TextDialog.TextHelpers.PushDecimal(ref _Text);
        });
    }
    
}
