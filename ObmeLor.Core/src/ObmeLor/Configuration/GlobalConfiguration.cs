/*
 * Stores configurations of type T as GlobalSettings rows through a provider. In each row, Section
 * holds the name of T, Key holds this configuration's section name, and Contents holds T
 * serialized as text. Load and LoadAll read from or fill the Global store of ConfigurationCache.
 * Save and SaveAll write the cache first and then the provider, and Delete blanks the cache entry
 * before removing the row. The explicit IGlobalConfiguration members forward to the typed methods,
 * so callers that do not know T can still use them.
 */
namespace ObmeLor.Configuration;

using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;

public class GlobalConfiguration<T> : Configuration<T>, IGlobalConfiguration
    where T : IGlobalConfigurationSettings, new()
{
    private IConfigurationProvider<GlobalSettings> Provider;
    /// <summary>
    /// Without an explicit provider, the shared ClientConfigurationProvider for GlobalSettings is
    /// used.
    /// </summary>
    public GlobalConfiguration(string section = "") : this(section, ClientConfigurationProvider<GlobalSettings>.Provider) { }
    public GlobalConfiguration(string section, IConfigurationProvider<GlobalSettings> provider) : base(section)
    {
        Provider = provider;
    }

    /// <summary>
    /// A null argument falls back to this instance's Section, while an empty string is kept as
    /// given.
    /// </summary>
    private GlobalSettings NewSettings(string section = null)
    {
        return new GlobalSettings
        {
            Section = typeof(T).Name,
            Key = section ?? Section
        };
    }

    /// <summary>
    /// Returns the first row matching the type name and this Section. When there is none, it
    /// returns an unsaved new row, so Save can create the row on first use.
    /// </summary>
    private GlobalSettings GetSettings()
    {
        var settings = Provider.Load(
            Filter<GlobalSettings>
                .Where(x => x.Section)
                .IsEqualTo(typeof(T).Name)
                .And(x => x.Key).IsEqualTo(Section)
        ).FirstOrDefault();

        settings ??= NewSettings();

        return settings;
    }

    IGlobalConfigurationSettings IGlobalConfiguration.Load(bool useCache)
    {
        return Load(useCache);
    }

    Dictionary<string, IGlobalConfigurationSettings> IGlobalConfiguration.LoadAll(IEnumerable<string> sections)
    {
        var data = LoadAll(sections);
        return data.ToDictionary(x => x.Key, x => (IGlobalConfigurationSettings)x.Value);
    }

    /// <summary>
    /// A cache hit returns early. Otherwise a missing row or empty Contents yields new T(). The
    /// result is cached in either case, so the next cached Load skips the provider.
    /// </summary>
    public override T Load(bool useCache = true)
    {
        if (useCache)
        {
            var cached = ConfigurationCache.Check<T>(ConfigurationCacheType.Global, Section);
            if (cached != null) return cached;
        }

        var result = new T();
        var settings = GetSettings();

        if (!string.IsNullOrEmpty(settings.Contents))
        {
            result = Serialization.Deserialize<T>(settings.Contents, false);
            if(result is BaseObject obj) obj.CommitChanges();
        }

        ConfigurationCache.Add(ConfigurationCacheType.Global, Section, result);

        return result;
    }

    /// <summary>
    /// With sections null, every row for T is loaded. Otherwise only the listed keys are loaded,
    /// and requested keys without a row are cached as new T() but left out of the result. For
    /// example, with sections ["a","b"] and only "a" stored, the result is {a}, and the cache holds
    /// a default T for b.
    /// </summary>
    public override Dictionary<string, T> LoadAll(IEnumerable<string> sections = null)
    {
        var configurations = new Dictionary<string, T>();

        var filter = Filter<GlobalSettings>
                .Where(x => x.Section)
                .IsEqualTo(typeof(T).Name);

        HashSet<string> sections_remaining = null;

        if (sections != null)
        {
            filter.And(x => x.Key).InList(sections.AsArray());
            var array_sections = sections.AsArray();
            filter.And(x => x.Key).InList(array_sections);
            // Tracks the requested keys that no row has matched yet; each row found removes its
            // key.
            sections_remaining = array_sections.ToHashSet();
        }

        var settings = Provider.Query(filter, Columns.None<GlobalSettings>().Add(x => x.Key, x => x.Contents), new SortOrder<GlobalSettings>(x => x.Key, SortDirection.Ascending));

        foreach (var setting in settings.ToObjects<GlobalSettings>())
        {
            var result = Serialization.Deserialize<T>(setting.Contents, false);
            if(result is BaseObject obj) obj.CommitChanges();
            configurations[setting.Key] = result;
            // Every loaded row is also cached under its own key, not under this instance's
            // Section.
            ConfigurationCache.Add(ConfigurationCacheType.Global, setting.Key, result);
            sections_remaining?.Remove(setting.Key);
        }

        if (sections_remaining != null)
        {
            foreach (var section in sections_remaining)
            {
                ConfigurationCache.Add(ConfigurationCacheType.Global, section, new T());
            }
        }

        return configurations;
    }

    void IGlobalConfiguration.Save(IGlobalConfigurationSettings obj)
    {
        Save((T)obj);
    }

    /// <summary>
    /// The cache is updated before the provider call, so it holds obj even if the provider save
    /// then throws.
    /// </summary>
    public override void Save(T obj)
    {
        ConfigurationCache.Add(ConfigurationCacheType.Global, Section, obj);
        var settings = GetSettings();
        settings.Contents = Serialization.Serialize(obj, false);
        Provider.Save(settings);
    }

    /// <summary>
    /// With reset false, existing rows for these keys are loaded and updated in place. With reset
    /// true, that lookup is skipped and every entry gets a new row from NewSettings. All rows go to
    /// the provider in a single Save call.
    /// </summary>
    public override void SaveAll(Dictionary<string, T> objs, bool reset = false)
    {
        foreach(var (key, value) in objs)
        {
            ConfigurationCache.Add(ConfigurationCacheType.Global, key, value);
        }
        
        var settingsDictionary = reset ?
            new Dictionary<string, GlobalSettings>() :  
            Provider.Load(
                    Filter<GlobalSettings>
                        .Where(x => x.Section)
                        .IsEqualTo(typeof(T).Name)
                        .And(x => x.Key).InList(objs.Keys.ToArray())
                )
                .ToDictionary(x => x.Key, x => x);

        var globalSettingsList = new List<GlobalSettings>(objs.Count);
        
        foreach (var (section, config) in objs)
        {
            var contents = Serialization.Serialize(config, false);
            // A key with no existing row gets a new row whose Key is that section name.
            if (!settingsDictionary.TryGetValue(section, out var settings))
            {
                settings = NewSettings(section);
            }

            settings.Contents = contents;
            globalSettingsList.Add(settings);
        }

        Provider.Save(globalSettingsList);
    }

    /// <summary>
    /// When no row exists, the provider is not called and callback is never invoked.
    /// </summary>
    public override void Delete(Action<Exception> callback = null)
    {
        ConfigurationCache.Clear<T>(ConfigurationCacheType.Global, Section);

        var settings = Provider.Load(
            Filter<GlobalSettings>
                .Where(x => x.Section)
                .IsEqualTo(typeof(T).Name)
                .And(x => x.Key).IsEqualTo(Section)
        ).FirstOrDefault();

        if (settings != null)
        {
            Provider.Delete(settings, callback);
        }
    }

    /// <summary>
    /// Fetches only the Key column, sorted ascending, and removes duplicate keys so each section
    /// name appears once.
    /// </summary>
    public override string[] Sections()
    {
        return Provider.Query(
                Filter<GlobalSettings>
                    .Where(x => x.Section)
                        .IsEqualTo(typeof(T).Name),
                 Columns.None<GlobalSettings>().Add(x => x.Key),
                 new SortOrder<GlobalSettings>(x => x.Key, SortDirection.Ascending)
             )
             .Rows.Select(r => r.Get<GlobalSettings, string>(c => c.Key, true))
             .Distinct()
             .ToArray();
    }

}
