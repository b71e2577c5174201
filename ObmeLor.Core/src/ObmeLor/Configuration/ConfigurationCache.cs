/*
 * Keeps configuration objects in memory as serialized text, in three separate stores chosen by
 * cache type. Each store is keyed first by the settings type and then by section name. Add
 * serializes the value, and Check deserializes the stored text again on each hit. Clear blanks an
 * entry instead of removing it, and Check treats a blank or whitespace string as a miss. Every
 * read or write locks the chosen store on itself, so the three stores never block each other.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;
using System;
using System.Collections.Generic;

public static class ConfigurationCache {

    private static readonly Dictionary<Type, Dictionary<string, string>> _localcache = new();
    private static readonly Dictionary<Type, Dictionary<string, string>> _globalcache = new();
    private static readonly Dictionary<Type, Dictionary<string, string>> _usercache = new();

    /// <summary>
    /// This is fixed at false, so Log sends nothing as written.
    /// </summary>
    private static readonly bool _shouldLog = false;

    private static void Log(LogType type, string message){
        if (_shouldLog) Logger.Send(type, "", message);
    }

    private static Dictionary<Type, Dictionary<string, string>> GetCache(ConfigurationCacheType type)
    {
        // Any value other than Global or Local maps to the user store, including values not
        // defined in the enum.
        return type switch
        {
            ConfigurationCacheType.Global => _globalcache,
            ConfigurationCacheType.Local => _localcache,
            _ => _usercache,
        };
    }

    public static T? Check<T>(ConfigurationCacheType type, string section){
        Log(LogType.Debug, $"- Checking {typeof(T)}({type},{section})");
        var cache = GetCache(type);
        lock (cache)
        {
            if (cache.ContainsKey(typeof(T)))
            {
                var cached = cache[typeof(T)];
                if (cached.ContainsKey(section))
                {
                    // Clear leaves an empty string behind, so this check makes a cleared section
                    // read as a miss and fall through to default.
                    if (!string.IsNullOrWhiteSpace(cached[section]))
                    {
                        Log(LogType.Debug, $"- Checking: Found {typeof(T)}({type},{section}) -> {cached[section]}");
                        var result = Serialization.Deserialize<T>(cached[section], false);
                        if (result is BaseObject obj) obj.CommitChanges();
                        return result;
                    }
                }
            }
        }
        // For reference types this is null, which callers such as the Load methods treat as "not
        // cached".
        return default(T);
    }
    public static void Add<T>(ConfigurationCacheType type, string section, T config){
        Log(LogType.Debug, $"- Adding {typeof(T)}({type},{section})");
        var cache = GetCache(type);
        lock(cache){
            if(!cache.ContainsKey(typeof(T))){
                cache[typeof(T)] = new Dictionary<string, string>();
            }
            // Only the text is kept, so changes made to config after Add are not seen by a later
            // Check.
            cache[typeof(T)][section] = Serialization.Serialize(config, false);
        }
    }
    public static void Clear<T>(ConfigurationCacheType type, string section){
        Log(LogType.Debug, $"- Clearing {typeof(T)}({type},{section})");
        var cache = GetCache(type);
        lock(cache){
            if(cache.ContainsKey(typeof(T))){
                var cached = cache[typeof(T)];
                if(cached.ContainsKey(section)){
                    Log(LogType.Debug, $"- Clearing: Removing {typeof(T)}({type},{section})");
                    // The key stays with an empty value, which Check then reports as a miss.
                    cached[section] = "";
                }
            }
        }
    }

    /// <summary>
    /// Drops every type and section in the chosen store at once.
    /// </summary>
    public static void ClearAll(ConfigurationCacheType type)
    {
        var cache = GetCache(type);
        lock (cache)
        {
            cache.Clear();
        }
    }
}
