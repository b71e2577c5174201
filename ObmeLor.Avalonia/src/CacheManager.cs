using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;

namespace ObmeLor.Avalonia;

/// <summary>
///     Manages caching for repositories 
/// </summary>
public static class CacheManager
{

    // this is used to cache the time a file should expire.
    // it is lazily loaded, only when required.
    // this code is actually slow even on an SSD, so we only want to
    // do it when we need to.
    private static Dictionary<string, DateTime> _expiries = new Dictionary<string, DateTime>();
    private const string EXPIRY_FILE = "cache_expiry.json";


    private static Timer? _timer = null;
    
    private static void StartTimer()
    {
    }

    private static void ProcessCache(object? state)
    {
        var now = DateTime.Now;
        // The keys are copied into an array first so the dictionary can be changed below without
        // disturbing this enumeration.
        var files = _expiries.Where(x => x.Value < now).Select(x => x.Key).ToArray();
        foreach (var file in files)
        {
            try
            {
                // A failed delete is logged, but the key is still dropped from the expiry list
                // below, so that file is never retried.
                File.Delete(CacheFileName(file));
            }
            catch (Exception e)
            {
                PlatformTools.Logger.LogExceptionMessage(e);
            }
        }

        // Removal takes the lock; the scan above reads without it.
        lock (_expiries)
        {
            foreach (var item in files)
            {
                _expiries.Remove(item);
            }
        }
    }

    private static void AddExpiry(string key, DateTime expiry) 
    {
    }
    

    private static Guid CacheID { get; set; }
    
    /// <summary>
    ///     Determine whether or not a file has been cached.
    /// </summary>
    /// <param name="key">The filename to test.</param>
    /// <returns>True if the key exists, false otherwise</returns>
    private static bool IsCached(string key)
    {
        return File.Exists(CacheFileName(key));
    }

    private static string CacheFileName(string key) => Path.Combine(CacheFolder(), key);

    /// <summary>
    ///     Returns the folder where cached files are stored, creating it if necessary.
    /// </summary>
    /// <returns>The full path of the cache folder.</returns>
    private static string CacheFolder()
    {
        // Nothing in the procedure is local, so we don't need to synchronize it. 
        var path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        if (OperatingSystem.IsWindows())
        {
            var appName = Path.GetFileNameWithoutExtension(
                System.Diagnostics.Process.GetCurrentProcess().MainModule!.ModuleName!);
            path = Path.Combine(path, appName);
        }

        // With no cache ID set, files land in the application folder itself rather than in a
        // per-ID subfolder.
        if (CacheID != Guid.Empty)
        {
            path = Path.Combine(path, CacheID.ToString());
        }

        // CreateDirectory is called on every lookup, so deleting the folder while running only
        // costs a recreate on the next access.
        if (!Directory.Exists(path))
            Directory.CreateDirectory(path);

        return path;
    }

    private static void LoadExpiries()
    {
        var cachefile = CacheFileName(EXPIRY_FILE);
        // A missing expiry file yields an empty dictionary, and so does one whose contents
        // deserialize to null.
        if (File.Exists(cachefile))
        {
            string data = File.ReadAllText(cachefile);
            // This assignment replaces the dictionary that is locked on, so callers holding the
            // old instance no longer share a lock with callers using the new one.
            lock (_expiries)
                _expiries = Serialization.Deserialize<Dictionary<string, DateTime>>(data, false) ??
                            new Dictionary<string, DateTime>();
        }
        else
        {
            lock (_expiries)
                _expiries = new Dictionary<string, DateTime>();
        }
    }

    private static void SaveExpiries()
    {
    
        try
        {
            // The file is written while the lock is held, so the saved JSON matches one consistent
            // dictionary state.
            lock (_expiries)
            {
                string cachefile = CacheFileName(EXPIRY_FILE);
                string json = Serialization.Serialize(_expiries, false);
                File.WriteAllText(cachefile, json);
            }
        }
        catch (Exception E)
        {
            PlatformTools.Logger.LogExceptionMessage(E);
        }
    }

    /// <summary>
    ///     Initialises the CacheManager class with a specified CacheID.
    /// </summary>
    /// <param name="cacheID">The CacheID to assign to this application.</param>
    /// <remarks>
    ///     This can only be set on application startup; it should not be changed while the
    ///     program is running.
    /// </remarks>
    public static void Initialise(Guid cacheID)
    {
        // The ID must be set before any other call, because every file path is built from it.
        CacheID = cacheID;
        StartTimer();
    }

    /// <summary>
    ///     Loads data stored in a .cache file
    /// </summary>
    /// <typeparam name="T">The type of the object to be stored.</typeparam>
    /// <param name="key">A string identifying the file</param>
    /// <param name="value"></param>
    /// <returns>True if the file exists and was loaded, false otherwise.</returns>
    public static bool TryLoadBinary<T>(string key, [NotNullWhen(true)] out T? value, out DateTime lastUpdated)
        where T : class, ISerializeBinary, new()
    {
        var filename = CacheFileName(key);

        if (File.Exists(filename))
        {
            // The last-write time is read before opening, so callers can judge staleness even if
            // reading fails afterwards.
            lastUpdated = File.GetLastWriteTime(filename);
            // Note : Deserialisation is not very quick compared to opening up streams like this
            
           
            using var stream = new FileStream(filename, FileMode.Open);
            {
                // Read errors here are not caught and reach the caller, unlike save errors, which
                // are only logged.
                value = Serialization.ReadBinary<T>(stream, BinarySerializationSettings.Latest);
                return true;
            }
        }

        lastUpdated = default;
        value = null;
        return false;
    }

    /// <summary>
    ///     Saves data to a .cache file
    /// </summary>
    /// <param name="key">A string identifying the file</param>
    /// <param name="value">The object to save to cache.</param>
    public static void SaveBinary<T>(string key, T value, DateTime expiry)
        where T : class, ISerializeBinary, new()
    {
        // Serialization runs outside the try, so a serialization failure throws while a write
        // failure is only logged.
        var bytes = Serialization.WriteBinary(value, BinarySerializationSettings.Latest);
        
        try {
            File.WriteAllBytes(CacheFileName(key), bytes);
            // The expiry is recorded only after the file write succeeds.
            AddExpiry(key, expiry);
            
        }
        catch (Exception e) {
            PlatformTools.Logger.LogExceptionMessage(e);
        }
    }


    public static bool TryLoadJSON<T>(string key, [NotNullWhen(true)] out T? value, out DateTime lastUpdated)
        where T : class, new()
    {
        var filename = CacheFileName(key);
        if (File.Exists(filename))
        {
            lastUpdated = File.GetLastWriteTime(filename);
            var json = File.ReadAllText(filename);
            value = Serialization.Deserialize<T>(json, false);
            // A file whose JSON deserializes to null returns false, though lastUpdated is still
            // set.
            return value is not null;
        }

        lastUpdated = default;
        value = null;
        return false;
    }

    public static void SaveJSON<T>(string key, T value, DateTime expiry)
        where T : class, new()
    {
        try
        {
            var cachefile = CacheFileName(key);
            var json = Serialization.Serialize(value, false);
            // Write failures are logged and swallowed, so callers cannot tell whether the cache
            // was updated.
            File.WriteAllText(cachefile, json);
            AddExpiry(key, expiry);
        }
        catch (Exception e)
        {
            PlatformTools.Logger.LogExceptionMessage(e);
        }
    }
}
