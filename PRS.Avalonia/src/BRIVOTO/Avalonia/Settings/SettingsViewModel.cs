/*
 * Backs a settings screen that edits connection profiles kept in the shared DatabaseSettings
 * dictionary, one of which is current. LoadProfile copies the current profile into the bound
 * fields and SaveProfile writes them back, and each profile switch saves the open profile first so
 * its edits carry over. The tick menu item saves everything and resets navigation to the login
 * screen, while the back button reloads stored settings and drops unsaved edits. A log view shows
 * a shortened copy of the platform log, which can be emailed with a profile summary attached.
 */
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using Microsoft.Maui.ApplicationModel.Communication;
using PRS.Avalonia;
using PRS.Avalonia.Login;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace BRIVOTO.Avalonia.Settings;

public partial class SettingsUrl : ObservableObject
{
    /// <summary>
    /// Each URL is wrapped in its own observable object so every row in the list can be bound and
    /// edited on its own.
    /// </summary>
    [ObservableProperty]
    private string _path;

    public SettingsUrl()
    {
        // Starting with an empty string lets SaveSettings call Replace and BuildProfileText print
        // rows added by AddUrl or DeleteUrl without hitting null.
        Path = "";
    }
}

public partial class SettingsViewModel : ViewModelBase
{
    [ObservableProperty]
    private AvaloniaMenuItem _contextMenu;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _password;

    [ObservableProperty]
    private string _pin;

    [ObservableProperty]
    private bool _showPassword;
    [ObservableProperty]
    private bool _showPin;

    [ObservableProperty]
    private ObservableCollection<SettingsUrl> _urls;

    [ObservableProperty]
    private string _userID;

    [ObservableProperty]
    private string _version;

    [ObservableProperty]
    private string _log;

    public SettingsViewModel()
    {
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, SaveSettings));
        
        LoadProfile();

        Version = PlatformTools.AppVersion.InstalledVersionNumber();
        ContextMenu =
            new AvaloniaMenuItem(
                Images.lines,
                () =>
                {
                    // Saving first means a renamed profile is listed under its new key and its
                    // unsaved edits survive a switch, because the menu is rebuilt each time it
                    // opens.
                    SaveProfile();

                    var profileMenu = new CoreMenu<IImage>();

                    foreach (var key in DatabaseSettings.Keys)
                    {
                        profileMenu.AddItem(
                            key,
                            string.Equals(key, CurrentDatabaseName) ? Images.tick : null,
                            () => SelectProfile(key));
                    }

                    profileMenu.AddSeparator();

                    profileMenu.AddItem("Add Profile", AddProfile);
                    // The condition matches the guard in DeleteProfile, which refuses to remove
                    // the last profile.
                    profileMenu.AddItem("Delete Profile", DeleteProfile, () => DatabaseSettings.Count > 1);

                    profileMenu.AddSeparator();

                    profileMenu.AddItem("Import", ImportProfiles);
                    profileMenu.AddItem("Export", ExportProfiles);

                    return profileMenu;
                });
        
        LoadLogFile();
    }

    private void LoadLogFile()
    {
        var log = PlatformTools.Logger.ReadLog();

        // Trims each log line's leading date and UTC offset down to the time, so a line starting
        // with a date, then 12:00:00.000 and +00:00 keeps only 12:00:00.000.
        const string timestampPattern = @"^\d{4}-\d{2}-\d{2}\s+(\d{2}:\d{2}:\d{2}\.\d{3})\s+[+-]\d{2}:\d{2}";
        log = System.Text.RegularExpressions.Regex.Replace(log, timestampPattern, "$1", System.Text.RegularExpressions.RegexOptions.Multiline);

        // Collapses a stack frame's text, from the whitespace before "at" through the path up to
        // "/development/", into "...at /". When the whitespace run swallows the previous line
        // break, group 1 fails and the replacement adds the newline back, so each frame stays on
        // its own line.
        const string stackTracePattern = @"(^)?(\s+at\s[^\r\n]*?\bin\s[^\r\n]*?/development/)";
        log = System.Text.RegularExpressions.Regex.Replace(
            log,
            stackTracePattern,
            match => match.Groups[1].Success ? "...at /" : "\n...at /",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline);

        Log = log;
    }
    
    
    private Task<bool> OpenProfile(string key)
    {
        // Exactly the chosen key gets IsDefault set, and every other profile has it cleared.
        foreach (var (profileKey, settings) in DatabaseSettings)
        {
            settings.IsDefault = string.Equals(profileKey, key);
        }

        LoadProfile();
        return Task.FromResult(true);
    }

    private Task<bool> LoadProfile()
    {
        Name = CurrentDatabaseName;
        // A profile with no URL array still shows one blank row to type into.
        Urls = new ObservableCollection<SettingsUrl>(CurrentDatabase.URLs?.Select(x => new SettingsUrl { Path = x })
                                                     ??
                                                     [new SettingsUrl { Path = string.Empty }]);
        UserID = CurrentDatabase.UserID;
        Password = CurrentDatabase.Password;
        Pin = CurrentDatabase.PIN;
        return Task.FromResult(true);
    }

    private Task<bool> SaveProfile()
    {
        CurrentDatabase.URLs = Urls.Select(x => x.Path).ToArray();
        CurrentDatabase.UserID = UserID;
        CurrentDatabase.Password = Password;
        CurrentDatabase.PIN = Pin;

        // On a rename, the same settings object is captured before the old key is removed, and is
        // then stored under the new name.
        if (!string.Equals(Name, CurrentDatabaseName))
        {
            var currentDatabase = CurrentDatabase;
            DatabaseSettings.Remove(CurrentDatabaseName);
            DatabaseSettings[Name] = currentDatabase;
        }
        
        return Task.FromResult(true);
    }

    public override bool OnBackButtonPressed()
    {
        // Reloading the stored settings discards any edits that SaveSettings never committed.
        LoadDatabaseSettings();
        return base.OnBackButtonPressed();
    }

    private Task<bool> SaveSettings()
    {
        foreach (var url in Urls)
        {
            // Strips every space from each URL, so "host :8000" becomes "host:8000".
            url.Path = url.Path.Replace(" ", "");
        }

        SaveProfile();
        SaveDatabaseSettings();

        // The login screen is shown only after the settings have been persisted.
        Navigation.Reset<LoginViewModel>();

        return Task.FromResult(true);
    }

    [RelayCommand]
    private void DeleteUrl(SettingsUrl url)
    {
        Urls.Remove(url);

        // Keeps at least one row, the same as LoadProfile does for an empty profile.
        if (!Urls.Any())
        {
            Urls.Add(new SettingsUrl());
        }
    }

    [RelayCommand]
    private void AddUrl()
    {
        Urls.Add(new SettingsUrl());
    }

    [RelayCommand]
    private void ToggleShowPassword()
    {
        ShowPassword = !ShowPassword;
    }

    [RelayCommand]
    private void ToggleShowPin()
    {
        ShowPin = !ShowPin;
    }
    

    private Task<bool> SelectProfile(string key)
    {
        SaveProfile();
        OpenProfile(key);
        return Task.FromResult(true);
    }
    private Task<bool> AddProfile()
    {
        var name = "New Profile";
        // Picks the first free name: if "New Profile" and "New Profile 1" both exist, the loop
        // stops at 2 and gives "New Profile 2".
        if (DatabaseSettings.ContainsKey(name))
        {
            var index = 1;
            while (DatabaseSettings.ContainsKey($"{name} {index}"))
            {
                index++;
            }

            name = $"{name} {index}";
        }

        DatabaseSettings[name] = new MobileDatabaseSettings();
        
        OpenProfile(name);

        return Task.FromResult(true);
    }
    private Task<bool> DeleteProfile()
    {
        // Returns false and changes nothing when only one profile is left.
        if (DatabaseSettings.Count <= 1)
        {
            return Task.FromResult(false);
        }

        DatabaseSettings.Remove(CurrentDatabaseName);
        // Reopens whichever profile CurrentDatabaseName reports after the removal, which resets
        // the default flags and reloads the fields.
        OpenProfile(CurrentDatabaseName);
        
        return Task.FromResult(true);
    }

    private Task<bool> ImportProfiles()
    {
        return Task.FromResult(true);
    }
    
    private Task<bool> ExportProfiles()
    {
        return Task.FromResult(true);
    }
    [RelayCommand]
    public async Task<bool> ClearCaches()
    {
        return true;
    }
    
    [RelayCommand]
    public async Task<bool> EmailLogs()
    {
        try
        {
            var platformName = Microsoft.Maui.Devices.DeviceInfo.Current.Platform.ToString();

            // The profile summary goes to a file in the cache directory so it can be attached, and
            // each call overwrites that same file.
            var profileContent = BuildProfileText();
            var profilePath = System.IO.Path.Combine(
                Microsoft.Maui.Storage.FileSystem.CacheDirectory,
                "brivoto-avalonia-profile.txt");
            await System.IO.File.WriteAllTextAsync(profilePath, profileContent);

            var message = new EmailMessage
            {
                Subject = $"Praxis ERP Logs ({platformName})",
                Body = Log,
                BodyFormat = Microsoft.Maui.ApplicationModel.Communication.EmailBodyFormat.PlainText
            };
            message.To.Add("support@vendor.example");
            message.Attachments.Add(new Microsoft.Maui.ApplicationModel.Communication.EmailAttachment(profilePath));

            // The compose check runs after the file is written. On failure the error is logged and
            // the log reloaded, so the view shows the new entry.
            if (!Microsoft.Maui.ApplicationModel.Communication.Email.Default.IsComposeSupported)
            {
                PlatformTools.Logger.LogError("Email compose is not supported on this device.");
                LoadLogFile();
                return false;
            }

            await Microsoft.Maui.ApplicationModel.Communication.Email.Default.ComposeAsync(message);

            return true;
        }
        catch (Exception ex)
        {
            PlatformTools.Logger.LogExceptionMessage(ex, nameof(EmailLogs));
            // Reloading here makes the logged exception visible in the log view.
            LoadLogFile();
            return false;
        }
    }

    /// <summary>
    /// The summary holds the name, user ID, version and URLs, and leaves out the password and PIN.
    /// </summary>
    private string BuildProfileText()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"Profile Name : {Name}");
        sb.AppendLine($"User ID      : {UserID}");
        sb.AppendLine($"Version      : {Version}");
        sb.AppendLine("URLs          :");
        foreach (var url in Urls)
        {
            sb.AppendLine($"  - {url.Path}");
        }

        return sb.ToString();
    }

}
