/*
 * A popup that collects a PIN one character at a time and returns it only if it passes an
 * authentication check. AddChar appends to Pin, whose setter refreshes six flags tracking entered
 * length. Login passes the device id's bytes and Pin to Authenticator, closing with the PIN on
 * success.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace BRIVOTO.DigitalKey;

public partial class CodePopupViewModel : PopupViewModel<string>
{
    [ObservableProperty]
    private bool _char1;

    [ObservableProperty]
    private bool _char2;

    [ObservableProperty]
    private bool _char3;

    [ObservableProperty]
    private bool _char4;

    [ObservableProperty]
    private bool _char5;

    [ObservableProperty]
    private bool _char6;

    [ObservableProperty]
    private string _warning;

    [ObservableProperty]
    private string _contact;
    #nullable disable
    [ObservableProperty]
    private System.Guid _deviceid;

    private string _pin;
    #nullable enable
                    
    public CodePopupViewModel()
    {
        BackButtonVisible = false;
    }

    public string Pin
    {
        get => _pin;
        // Each flag is true once Pin reaches that length, so "123" sets Char1 to Char3 and clears
        // Char4 to Char6; nothing caps length.
        set
        {
            SetProperty(ref _pin, value);
            Char1 = _pin.Length >= 1;
            Char2 = _pin.Length >= 2;
            Char3 = _pin.Length >= 3;
            Char4 = _pin.Length >= 4;
            Char5 = _pin.Length >= 5;
            Char6 = _pin.Length >= 6;
        }
    }
    
    protected override Task OnActivated()
    {
        // Resets Pin and flags on each activation, discarding any earlier entry.
        Clear();
        return base.OnActivated();
    }

    [RelayCommand]
    private void AddChar(string character)
    {
        Pin += character;
    }

    [RelayCommand]
    private void Clear()
    {
        Pin = string.Empty;
    }

    [RelayCommand]
    void Login()
    {
        if (Authenticator.CheckAuthenticationCode(Deviceid.ToByteArray(), Pin))
        {
            Close(Pin);
            return;
        }
        // A failed check clears the entry and its flags, leaving the popup open.
        Pin = string.Empty;
    }
}
