/*
 * Platform contract for comparing installed and latest app versions and opening the store.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public interface IAppVersion : ILoggable
{
    string InstalledVersionNumber();
    bool IsUsingLatestVersion(AppInfo appInfo);

    Task<AppInfo> GetLatestVersion(bool force);

    Task OpenAppInStore();
}
