using ObmeLor.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_AppVersion: IAppVersion
{
    public Logger? Logger { get; set; }
    public string InstalledVersionNumber()
    {
        // Splits only on backslashes, so the walk up the folders works on Windows-style paths;
        // elsewhere the base directory stays one part.
        var path = AppDomain.CurrentDomain.BaseDirectory.Split('\\');
        // Walks from the base directory toward the root, dropping the innermost folder each pass,
        // so the nearest version.txt wins.
        for(var parts = path.Reverse().ToArray(); parts.Any(); parts = parts.Skip(1).ToArray())
        {    
            var file = Path.Combine(String.Join('\\', parts.Reverse()), "version.txt");
            if (File.Exists(file))
            {
                return File.ReadAllText(file);
            }
        }
        // Returned when no ancestor folder holds version.txt.
        return "???";
    }

    /// <summary>
    /// Always return true, since Desktop is always left to self-update
    /// </summary>
    public bool IsUsingLatestVersion(AppInfo info)
    {
        return true;
    }

    /// <summary>
    /// Always return something, since Desktop does not check the store
    /// </summary>
    public Task<AppInfo?> GetLatestVersion(bool force)
    {
        return Task.FromResult<AppInfo?>(new AppInfo());
    }

    /// <summary>
    /// Wouldn't know where to open this, so do nothing here
    /// </summary>
    public Task OpenAppInStore()
    {
        return Task.CompletedTask;
    }
}
