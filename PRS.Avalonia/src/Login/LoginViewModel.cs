/*
 * Drives automatic sign-in each time the view is activated. It connects to the current database's
 * URLs on a background thread. Unless the device is shared, it then validates stored credentials,
 * trying the password before the PIN. The validation result picks the next page: home, two-factor
 * or settings. CancelLogin sets a flag that Login checks after each awaited step, so a cancel
 * during connect or validation falls back to settings.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Rpc;
using PRS.Avalonia.Modules;
using PRS.Avalonia.Settings;
using BRIVOTO.Avalonia.Settings;

namespace PRS.Avalonia.Login;

public partial class LoginViewModel: ViewModelBase
{
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// Set by CancelLogin and cleared at the start of each Login, so it is only checked after each
    /// awaited step returns.
    /// </summary>
    private bool _cancelled;

    public LoginViewModel() : base()
    {
        BackButtonVisible = false;
        LoadDatabaseSettings();
    }

    public void CancelLogin()
    {
        _cancelled = true;
        Status = "Cancelling....";
        DataAccess.CancelConnect();
    }

    protected override async Task OnActivated()
    {
        // Login runs before the base activation, so navigation can happen before base.OnActivated
        // is reached.
        await Login();
        await base.OnActivated();
    }

    private async Task Login()
    {
        _cancelled = false;

        Status = "Connecting...";
        var status = await Connect();

        if (_cancelled || status != TransportStatus.OK)
        {
            PlatformTools.Logger.LogError($"Connect: {status}");
            Navigation.Navigate<SettingsViewModel>();
            return;
        }

        Status = "Validating...";
        // Shared devices skip stored credentials and are treated as INVALID, which sends them to
        // settings.
        var auto = IsSharedDevice ? ValidationStatus.INVALID : await AutoLogin();

        if (_cancelled)
        {
            PlatformTools.Logger.LogError($"Login: Cancelled");
            Navigation.Navigate<SettingsViewModel>();
            return;
        }

        switch (auto)
        {
            case ValidationStatus.VALID:
                Navigation.Reset<HomePageViewModel>();
                break;
            case ValidationStatus.REQUIRE_2FA:
                Navigation.Navigate<TwoFAViewModel>();
                break;
            case ValidationStatus.INVALID:
            case ValidationStatus.PASSWORD_EXPIRED:
                Navigation.Navigate<SettingsViewModel>();
                break;
            // Any other status keeps this page open and shows the status as text.
            default:
                Status = $"{auto}";
                break;
        }
    }

    private Task<TransportStatus> Connect()
    {
        // Connecting needs at least one non-blank URL; otherwise BadConfiguration is returned
        // without initialising the cache.
        if (CurrentDatabase.URLs is
            {
                Length: > 0
            } urls
            && urls.Any(x => !string.IsNullOrWhiteSpace(x)))
        {
            CacheManager.Initialise(CurrentDatabase.CacheID);
            CoreRepository.CacheID = CurrentDatabase.CacheID;
            return Task.Run(() =>
                DataAccess.Connect(CurrentDatabase.URLs)
            );
        }

        return Task.FromResult(TransportStatus.BadConfiguration);
    }

    private async Task<ValidationStatus> AutoLogin()
    {
        // Password takes priority over PIN; with neither set, the result is INVALID.
        if (!String.IsNullOrWhiteSpace(CurrentDatabase.Password))
        {
            return await Task.Run(() =>
                DataAccess.Validate(CurrentDatabase.UserID, CurrentDatabase.Password)
            );
        }

        if (!String.IsNullOrWhiteSpace(CurrentDatabase.PIN))
        {
            return await Task.Run(() =>
                DataAccess.Validate(CurrentDatabase.PIN)
            );
        }

        return ValidationStatus.INVALID;
    }

    public async Task RequestPermissions()
    {
        await PlatformTools.Permissions.IsPermitted(Permission.Cameras);
    }
}
