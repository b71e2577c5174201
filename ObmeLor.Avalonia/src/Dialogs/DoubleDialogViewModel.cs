using System.Globalization;
using System.Threading.Tasks;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Dialogs;

public partial class DoubleDialogViewModel: BasePopupViewModel<double?>, IAlignedPopup
{
    [ObservableProperty] 
    private string _text;

    [ObservableProperty] 
    private double? _value;

    public HorizontalAlignment HorizontalAlignment => HorizontalAlignment.Stretch;
    public VerticalAlignment VerticalAlignment => VerticalAlignment.Center;

    public override Task Activate()
    {
        // Seeds the keypad text from any preset Value so editing starts from the current number.
        Text = Value == null ? "" : Value.Value.ToString(CultureInfo.InvariantCulture);
        return base.Activate();
    }

    [RelayCommand]
    private void Cancel()
    {
        Close(null);
    }

    [RelayCommand]
    private void Ok()
    {
        // The keypad's point is the decimal point in any culture; text typed in the user's own
        // culture, such as 2,5 where a comma is the decimal point, is read in that culture.
        // Empty or unparsable text confirms as 0, not null; only Cancel closes with null.
        Value = double.TryParse(Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                || double.TryParse(Text, out value)
            ? value
            : 0;
        
        Close(Value);
    }

    [RelayCommand]
    private void Number(object value)
    {
        Text =
            $"{Text}{value}";
    }

    [RelayCommand]
    private void ChangeSign(object value)
    {
        // Toggles a leading minus; a null Text becomes "-".
        Text = Text?.StartsWith("-") ?? false
            ? Text.Substring(1)
            : "-" + Text;
    }

    [RelayCommand]
    private void DecimalPoint(object value)
    {
        // An empty entry gets a leading zero, and a second point is never added.
        if (string.IsNullOrWhiteSpace(Text))
        {
            Text = "0.";
        }
        else if(!Text.Contains('.'))
        {
            Text += ".";
        }
    }

    [RelayCommand]
    private void Backspace(object value)
    {
        // Removes the last character; empty text stays empty.
        Text = string.IsNullOrWhiteSpace(Text) ? "" : Text.Remove(Text.Length - 1);
    }

    [ObservableProperty]
    private string _title = "";
}
