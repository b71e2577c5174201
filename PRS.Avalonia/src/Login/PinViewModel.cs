/*
 * Runs a PIN entry screen: digits are appended to a PIN string, and its length sets four flags,
 * one per entered character. The PIN is reset to empty each time the screen is activated. Login
 * goes to the home page only when the data access layer reports the PIN valid, and a menu item
 * opens settings. A separate two-factor view model goes straight to the home page when its login
 * command runs.
 */
using System.Threading.Tasks;

using Avalonia.Controls;
using Avalonia.Interactivity;

using Control = Avalonia.Controls.Control;

namespace PRS.Avalonia.Login
{
    using ObmeLor.Clients;

    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    using ObmeLor.Avalonia;
    using ObmeLor.Avalonia.Components;
    using ObmeLor.Core;

    using PRS.Avalonia.Settings;
    using BRIVOTO.Avalonia.Settings;
    
    public partial class PinViewModel : ViewModelBase
    {
        
        /// <summary>
        /// Each flag is true once the PIN has at least that many characters, so "12" sets only
        /// Char1 and Char2.
        /// </summary>
        [ObservableProperty] private bool _char1;
        [ObservableProperty] private bool _char2;
        [ObservableProperty] private bool _char3;
        [ObservableProperty] private bool _char4;
        
        private string _pin;

        public PinViewModel()
        {
            BackButtonVisible = false;
            PrimaryMenu.Add(new AvaloniaMenuItem(Images.menu, LaunchSettings));
        }
        
        private Task<bool> LaunchSettings()
        {
            Navigation.Navigate<SettingsViewModel>();
            // Navigation happens synchronously, so an already completed true result is returned.
            return Task.FromResult(true);
        }
        public string Pin
        {
            get => _pin;
            set
            {
                SetProperty(ref _pin, value);
                // PINs longer than four characters leave all four flags true.
                Char1 = _pin.Length >= 1;
                Char2 = _pin.Length >= 2;
                Char3 = _pin.Length >= 3;
                Char4 = _pin.Length >= 4;
            }
        }

        /// <summary>
        /// Clearing after the base activation means every return to this screen starts with an
        /// empty PIN.
        /// </summary>
        protected override Task OnActivated()
        {
            var task = base.OnActivated();
            Clear();
            return task;
        }
        
        [RelayCommand]
        private void AddChar(string character)
        {
            // This works even before the first Clear, because concatenating a null string with the
            // character yields just the character.
            Pin += character;
        }

        [RelayCommand]
        private void Clear()
        {
            Pin = string.Empty;
        }
        
        [RelayCommand]
        private void Login()
        {
            // An invalid PIN leaves Pin as it is and stays on this screen.
            if (DataAccess.Validate(Pin) == ValidationStatus.Valid)
            {
                Navigation.Navigate<PRS.Avalonia.Modules.HomePageViewModel>();
            }
        }
        
    }
    
    public partial class TwoFAView : UserControl
    {
        public TwoFAView()
        {
            InitializeComponent();
        }
    }
    
    public partial class TwoFAViewModel : ViewModelBase
    {
        public TwoFAViewModel()
        {
            BackButtonVisible = false;
        }
        [RelayCommand]
        private void Login()
        {
            // Go On To Home Page
            Navigation.Navigate<PRS.Avalonia.Modules.HomePageViewModel>();
        }
    }
}
