using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Configuration;

/// <summary>
/// Where a configuration is cached: on this machine, for everyone, or for one user.
/// </summary>
public enum ConfigurationCacheType {
    Local,
    Global,
    User
}

public interface IGlobalConfiguration
{
    String Section { get; }
    String[] Sections();
    /// <summary>
    /// Returns null when no settings are stored; pass false to bypass the cache.
    /// </summary>
    IGlobalConfigurationSettings? Load(bool useCache = true);
    void Save(IGlobalConfigurationSettings obj);
    /// <summary>
    /// Failures are passed to the callback when one is given.
    /// </summary>
    void Delete(Action<Exception>? callback = null);

    /// <summary>
    /// A null sections list loads every section.
    /// </summary>
    Dictionary<string, IGlobalConfigurationSettings> LoadAll(IEnumerable<string>? sections = null);
}

/// <summary>
/// Supplies settings of type T on request; the sender is the object asking.
/// </summary>
public delegate T LoadSettings<T>(object sender) where T: IConfigurationSettings;

public delegate void SaveSettings<T>(object sender, T properties) where T: IConfigurationSettings;

public interface IConfiguration
{
    Dictionary<string, object?> LoadAll(IEnumerable<string>? sections = null);
}

/// <summary>
/// Settings stored in the database, identified by section and key, with the serialised contents.
/// </summary>
public interface IDatabaseStoredSettings
{
    String Section { get; set; }
    String Key { get; set; }
    String Contents { get; set; }
}

/// <summary>
/// Settings that a configuration loads and saves as one serialized object.
/// </summary>
public interface IConfigurationSettings
{
}

/// <summary>
/// Settings shared by every user, kept in the database.
/// </summary>
public interface IGlobalConfigurationSettings : IConfigurationSettings
{
}

/// <summary>
/// Settings kept in the database for each user.
/// </summary>
public interface IUserConfigurationSettings : IConfigurationSettings
{
}

/// <summary>
/// Settings kept in a file on this machine.
/// </summary>
public interface ILocalConfigurationSettings : IConfigurationSettings
{
}
