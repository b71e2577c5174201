/*
 * Supplies placeholder version checks for platforms without a real implementation. Each call logs
 * an error through the optional Logger and returns a neutral result, and LatestVersionException
 * wraps failures from a latest-version lookup.
 */
using ObmeLor.Core;
using System;
using System.Threading.Tasks;

namespace ObmeLor.Avalonia.Platform;

public class DefaultAppVersion : IAppVersion
{
    public Logger? Logger { get; set; }

    public string InstalledVersionNumber()
    {
        Logger?.Error("InstalledVersionNumber() is not implemented on this platform");
        return "";
    }

    public bool IsUsingLatestVersion(AppInfo info)
    {
        Logger?.Error("IsUsingLatestVersion() is not implemented on this platform");
        // Returning true makes this stub report the installed build as current.
        return true;
    }

    public Task<AppInfo> GetLatestVersion(bool force)
    {
        Logger?.Error("GetLatestVersion() is not implemented on this platform");

        // The force flag is ignored, and the result is a fixed placeholder record built on a pool
        // thread.
        return Task.Run(() =>
        {
            return new AppInfo
            {
                Version = "N/A",
                Date = DateTime.MinValue,
                Notes = "Not Implemented",
            };
        });
    }

    public Task OpenAppInStore()
    {
        Logger?.Error("OpenAppInStore() is not implemented on this platform");
        return Task.Run(() => {}); 
    }
}

public class LatestVersionException : Exception
{
    public LatestVersionException(string message) : base(message)
    {
    }

    /// <summary>
    /// The message is empty, so the detail lives only in the inner exception.
    /// </summary>
    public LatestVersionException(Exception innerException) : base("", innerException)
    {
    }

    public LatestVersionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
