using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObmeLor.Clients;

/// <summary>
/// A session wrapper around the Client which is used to let a Client bypass security restrictions.
///
/// This is useful for processes which run in the background, in an unsupervised manner.
///
/// For the lifetime of the session, the client will bypass all security checks.
///
/// Use as such:
///
/// using (var session = new BypassSession())
/// {
///     // The client may bypass any/all security restrictions from here
///     
///     Client.Save(...);
/// }
/// </summary>
public class BypassSession : IDisposable
{
    /// <summary>
    /// Creates a new BypassSession
    /// 
    /// Any client which is not itself a bypass client will instead become a bypass client
    /// </summary>
    public BypassSession()
    {
        // Bypass begins when the session is constructed and lasts until Dispose, so the session
        // must be disposed, usually with using, or the bypass stays on.
        ClientFactory.SetBypass();
    }

    /// <summary>
    /// Ends a bypass session, removing the bypass client status from the client, if applicable
    /// </summary>
    public void Dispose()
    {
        ClientFactory.UnsetBypass();
    }
}

/// <summary>
/// Process-wide cache of generated arrays with no expiry; entries stay until they are cleared
/// explicitly.
/// </summary>
public static class ClientDataCache
{
    /// <summary>
    /// The element type is part of the key, so the same key can hold separate arrays for different
    /// T. This is a plain Dictionary with no locking.
    /// </summary>
    private static Dictionary<(object, Type), object> _cache = new();
    
    public static T[] Get<T>(object category, object key, Func<T[]> generate)
    {
        return Get<T>((category, key), generate);
    }

    public static T[] Get<T>(object key, Func<T[]> generate)
    {
        // A generated null is stored too, so a null result is cached and generate is not called
        // again for that key.
        if (!_cache.TryGetValue((key, typeof(T)), out var value))
        {
            value = generate();
            _cache[(key, typeof(T))] = value;
        }

        // If the stored object is not a T[], the result is null instead of an exception.
        return value as T[];
    }

    public static void Clear<T>(object category, object key)
    {
        // Must use the same category, key and T as the Get call, because the tuple and the type
        // together form the cache key.
        Clear<T>((category, key));
    }

    public static void Clear<T>(object key)
    {
        _cache.Remove((key, typeof(T)));
    }

    public static void Clear()
    {
        _cache.Clear();
    }
    
}
