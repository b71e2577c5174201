/*
 * Static helpers: an obsolete initializer that registers a Syncfusion license, and a private retry
 * helper for async checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Avalonia.Platform;
using ObmeLor.Core;
using Syncfusion.Licensing;

namespace ObmeLor.Avalonia;

public static class MobileUtils
{
    [Obsolete("Mobile.Avalonia no longer supports this")]
    public static void Init()
    {
        SyncfusionLicenseProvider.RegisterLicense(CoreUtils.SyncfusionLicense(SyncfusionVersion.Version2024));
    }

    /// <summary>
    /// Calls action up to retryCount times and returns true on the first success. It waits interval
    /// milliseconds after each failed or throwing attempt, the last one included. For example,
    /// retryCount 3 and interval 200 mean at most three calls and 600 ms of waiting.
    /// </summary>
    private static async Task<bool> Retry(Func<Task<bool>> action, int interval, int retryCount = 3)
    {
        var success = false;
        var exceptions = new List<Exception>();
        
        var delay = TimeSpan.FromMilliseconds(interval);
        
        for (var i = 0; i < retryCount; ++ i)
        {
            try
            {
                success = await action();
                if (success)
                    return true;
                Task.Delay(delay).Wait();
            }
            catch (Exception e)
            {
                // An exception is kept only if its message is new, so repeats of the same error
                // collapse into one entry.
                if (exceptions.All(x => x.Message != e.Message))
                {
                    exceptions.Add(e);
                }
                Task.Delay(delay).Wait();
            }
        }
        // After all attempts fail: no exceptions gives false, one distinct exception is rethrown,
        // and several become an AggregateException, even if some attempts just returned false.
        if (!success && !exceptions.Any())
        {
            return false;
        }
        if (exceptions.Count() == 1)
        {
            throw exceptions.First();
        }
        if (exceptions.Count() > 1)
        {
            throw new AggregateException(exceptions);
        }
        return success;
    }
}
