/*
 * Locates cached files and checks whether one exists. IsCached and CacheFileName both go through
 * CacheFolder, which starts from the user's application data folder, adds the process module name
 * on Windows and CacheID when it is not empty, then creates the folder if it is missing. Changing
 * the shared CacheID moves every later lookup.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

public abstract class CoreRepository
{
    public static bool IsCached(string filename)
    {
        // Blank names return false before any path is built.
        if (string.IsNullOrWhiteSpace(filename))
            return false;

        return System.IO.File.Exists(CacheFileName(filename));
    }

    public static string CacheFileName(string filename) => System.IO.Path.Combine(CacheFolder(), filename);

    public static string CacheFolder()
    {
        // Nothing in the procedure is local, so we don't need to synchronize it. 
        var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (OperatingSystem.IsWindows())
        {
            var appName = System.IO.Path.GetFileNameWithoutExtension(
                System.Diagnostics.Process.GetCurrentProcess().MainModule!.ModuleName!);
            path = System.IO.Path.Combine(path, appName);
        }

        if (CacheID != System.Guid.Empty)
        {
            path = System.IO.Path.Combine(path, CacheID.ToString());
        }

        if (!System.IO.Directory.Exists(path))
            System.IO.Directory.CreateDirectory(path);

        return path;
    }

    public static Guid CacheID { get; set; } = Guid.Empty;
}
