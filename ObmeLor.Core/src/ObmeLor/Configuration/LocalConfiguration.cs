/*
 * Stores configurations of type T in one file per type inside Folder, as a dictionary that maps
 * each section name to its T. Every write reads the whole file, changes its sections and writes it
 * all back, then updates the Local store of ConfigurationCache. Loads consult that cache unless
 * useCache is false. The static LocalConfiguration class wraps one-off loads and saves.
 * EncryptedLocalConfiguration overrides only the text conversion, so the file holds encrypted text
 * while the rest of the flow stays the same.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class LocalConfiguration
{
    public static T Load<T>(bool useCache = true, string section = "")
        where T : ILocalConfigurationSettings, new()
    {
        return new LocalConfiguration<T>(section).Load(useCache);
    }
    public static void Save<T>(T obj, string section = "")
        where T : ILocalConfigurationSettings, new()
    {
        new LocalConfiguration<T>(section).Save(obj);
    }
}

public class LocalConfiguration<T> : Configuration<T>, IDisposable
    where T : ILocalConfigurationSettings, new()
{
    public LocalConfiguration(string section = "") : base(section)
    {
        // The default folder comes from CoreUtils.GetPath.
        Folder = GetPath();
    }
    public LocalConfiguration(string folder, string section) : base(section)
    {
        Folder = folder;
    }

    public string Folder { get; set; }
    private string GetPath()
    {
        return CoreUtils.GetPath();
    }

    public string GetFileName()
    {
        // For a type named AppSettings, this gives AppSettings.settings inside Folder.
        return Path.Combine(Folder, typeof(T).Name + ".settings");
    }
    /// <summary>
    /// Creates Folder if it is missing, so writes do not fail on an absent directory. Load, LoadAll
    /// and Delete also call it, so reading can create the folder too.
    /// </summary>
    private string EnsureFileName()
    {
        if (!Directory.Exists(Folder))
        {
            Directory.CreateDirectory(Folder);
        }
        return GetFileName();
    }

    protected virtual string SerializeConfiguration(Dictionary<string, T> config)
    {
        return Serialization.Serialize(config, true);
    }
    protected virtual Dictionary<string, T> DeserializeConfiguration(string text)
    {

        // Each deserialized value that is a BaseObject has CommitChanges called on it before being
        // returned.
        var result = Serialization.Deserialize<Dictionary<string, T>>(text, false);
        if (result != null)
        {
            foreach (var (_, value) in result)
            {
                if(value is BaseObject obj) obj.CommitChanges();
            }

        }
        return result;
    }
    /// <summary>
    /// A missing file or a null deserialization yields an empty dictionary, so callers can add to
    /// it without null checks.
    /// </summary>
    private Dictionary<string, T> LoadCurrentConfig(string filename)
    {
        Dictionary<string, T> result = null;

        if (File.Exists(filename))
        {
            result = DeserializeConfiguration(File.ReadAllText(filename));
        }

        result ??= new Dictionary<string, T>();

        return result;
    }

    /// <summary>
    /// A missing file, a missing section or a null value all yield new T(), which is cached like
    /// any loaded value.
    /// </summary>
    public override T Load(bool useCache = true)
    {
        if (useCache)
        {
            var cached = ConfigurationCache.Check<T>(ConfigurationCacheType.Local, Section);
            if (cached != null) return cached;
        }

        var result = new T();

        var filename = EnsureFileName();

        if (File.Exists(filename))
        {
            var dict = DeserializeConfiguration(File.ReadAllText(filename));
            if (dict != null && dict.ContainsKey(Section) && dict[Section] != null)
            {
                result = dict[Section];
            }
        }

        ConfigurationCache.Add(ConfigurationCacheType.Local, Section, result);

        return result;
    }

    /// <summary>
    /// With a sections list, every requested name appears as a key, and missing ones map to
    /// default(T). For example, with a file holding {a} and sections [a,b], the result is {a:
    /// value, b: null} for reference types. Duplicate names in sections make ToDictionary throw.
    /// </summary>
    public override Dictionary<string, T> LoadAll(IEnumerable<string> sections = null)
    {
        var filename = EnsureFileName();
        var config = LoadCurrentConfig(filename);

        if (sections == null)
        {
            return config;
        }
        else
        {
            return sections.ToDictionary(
                x => x,
                x => config.GetValueOrDefault(x)
            );
        }
    }

    public override void Save(T obj)
    {
        var filename = EnsureFileName();

        // Reading the current file first keeps the other sections intact when only this one is
        // replaced.
        var config = LoadCurrentConfig(filename);
        config[Section] = obj;

        var text = SerializeConfiguration(config);

        File.WriteAllText(filename, text);

        ConfigurationCache.Add(ConfigurationCacheType.Local, Section, obj);
    }

    public override void SaveAll(Dictionary<string, T> objs, bool reset = false)
    {
        var filename = EnsureFileName();
        // With reset true, the existing file content is discarded, so only the sections in objs
        // remain afterwards.
        var config = reset ? new Dictionary<string, T>() : LoadCurrentConfig(filename);
        foreach (var (section, setting) in objs)
        {
            config[section] = setting;
        }

        var text = SerializeConfiguration(config);

        File.WriteAllText(filename, text);

        foreach (var (key, value) in objs)
        {
            ConfigurationCache.Add(ConfigurationCacheType.Local, key, value);
        }
    }

    /// <summary>
    /// Removes this section. If no sections remain, the file is deleted instead of being written
    /// out empty. The callback is invoked with null only after the file work succeeds, and
    /// exceptions from that work propagate instead of reaching the callback.
    /// </summary>
    public override void Delete(Action<Exception> callback = null)
    {
        var filename = EnsureFileName();

        var config = LoadCurrentConfig(filename);

        if (config.ContainsKey(Section))
        {
            config.Remove(Section);
        }

        if (config.Any())
        {
            var text = SerializeConfiguration(config);

            File.WriteAllText(filename, text);
        }
        else if (File.Exists(filename))
        {
            File.Delete(filename);
        }

        ConfigurationCache.Clear<T>(ConfigurationCacheType.Local, Section);

        callback?.Invoke(null);
    }

    /// <summary>
    /// When the folder, the file or its content is missing, this returns only the default empty
    /// section name. Unlike the other methods, it does not create the folder.
    /// </summary>
    public override string[] Sections()
    {
        if (!Directory.Exists(Folder))
        {
            return [""];
        }
        var filename = GetFileName();
        if (!File.Exists(filename))
        {
            return [""];
        }
        var settings = DeserializeConfiguration(File.ReadAllText(filename));
        if (settings == null)
        {
            return [""];
        }
        else
        {
            return settings.Keys.ToArray();
        }
    }

    /// <summary>
    /// The class holds no open resources, so Dispose has nothing to release.
    /// </summary>
    public void Dispose()
    {

    }
}

/// <summary>
/// The serialized text is encrypted with Key before it is written and decrypted with Key before it
/// is deserialized.
/// </summary>
public class EncryptedLocalConfiguration<T> : LocalConfiguration<T>
    where T : ILocalConfigurationSettings, new()
{
    private byte[] Key;
    public EncryptedLocalConfiguration(byte[] key, string section = "") : base(section)
    {
        Key = key;
    }
    /// <summary>
    /// The parameters come in the order key, section, folder, while the base constructor takes
    /// folder and then section.
    /// </summary>
    public EncryptedLocalConfiguration(byte[] key, string section, string folder) : base(folder, section)
    {
        Key = key;
    }
    /// <summary>
    /// String keys are decoded from Base64, so a malformed key makes Convert.FromBase64String throw
    /// FormatException.
    /// </summary>
    public EncryptedLocalConfiguration(string key, string section = "") : this(ConvertKey(key), section)
    {
    }
    public EncryptedLocalConfiguration(string key, string section, string folder) : this(ConvertKey(key), section, folder)
    {
    }

    protected override string SerializeConfiguration(Dictionary<string, T> config)
    {
        var text = base.SerializeConfiguration(config);
        return Encryption.EncryptV2(text, Key);
    }

    protected override Dictionary<string, T> DeserializeConfiguration(string text)
    {
        text = Encryption.DecryptV2(text, Key);
        return base.DeserializeConfiguration(text);
    }
    private static byte[] ConvertKey(string key)
    {
        return Convert.FromBase64String(key);
    }
}
