/*
 * Stores per-user configuration objects of type T as serialized text in UserSettings rows, keyed
 * by the type name, a section key and the provider's user id. UserConfiguration reads and writes
 * those rows through an IConfigurationProvider and keeps ConfigurationCache entries, keyed by
 * section plus user id, in step: loads fill the cache, saves write to it before the database, and
 * Delete clears it. A row's Section column holds typeof(T).Name, while its Key column holds this
 * configuration's Section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Configuration
{
    /// <summary>
    /// Rows are matched by the triple of Section, Key and UserID in every query below, and Contents
    /// holds the serialized object.
    /// </summary>
    [UserTracking(false)]
    [Unrecoverable]
    public class UserSettings : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IDatabaseStoredSettings
    {
        private string section;

        public string Section
        {
            get => section;
            set
            {
                // Each setter returns early on an ordinal-equal value, so OnPropertyChanged fires
                // only for a real change and reports both the old and the new value.
                if (string.Equals(section, value, StringComparison.Ordinal)) return;
                var prev = Section;
                section = value;
                var curr = Section;
                OnPropertyChanged(nameof(Section), prev, curr);
            }
        }

        private string key;

        public string Key
        {
            get => key;
            set
            {
                if (string.Equals(key, value, StringComparison.Ordinal)) return;
                var prev = Key;
                key = value;
                var curr = Key;
                OnPropertyChanged(nameof(Key), prev, curr);
            }
        }

        private string userid;

        public string UserID
        {
            get => userid;
            set
            {
                if (string.Equals(userid, value, StringComparison.Ordinal)) return;
                var prev = UserID;
                userid = value;
                var curr = UserID;
                OnPropertyChanged(nameof(UserID), prev, curr);
            }
        }

        private string contents;

        public string Contents
        {
            get => contents;
            set
            {
                if (string.Equals(contents, value, StringComparison.Ordinal)) return;
                var prev = Contents;
                contents = value;
                var curr = Contents;
                OnPropertyChanged(nameof(Contents), prev, curr);
            }
        }
    }


    public class UserConfiguration<T> : Configuration<T> where T : IUserConfigurationSettings, new()
    {

        /// <summary>
        /// Supplies both the data access and the current UserID that scopes every filter and cache
        /// key.
        /// </summary>
        private IConfigurationProvider<UserSettings> Provider;

        /// <summary>
        /// Uses the shared client provider, and the empty string becomes the row key when no
        /// section is given.
        /// </summary>
        public UserConfiguration(string section = "") : this(section, ClientConfigurationProvider<UserSettings>.Provider)
        {
        }

        public UserConfiguration(string section, IConfigurationProvider<UserSettings> provider) : base(section)
        {
            Provider = provider;
        }

        /// <summary>
        /// Builds an unsaved row for the given key, falling back to this configuration's Section
        /// when the key is null. It is used whenever no stored row exists.
        /// </summary>
        private UserSettings NewSettings(string section = null)
        {
            return new UserSettings()
            {
                Section = typeof(T).Name,
                Key = section ?? this.Section,
                UserID = Provider.UserID
            };
        }

        /// <summary>
        /// Returns the stored row for this type, section and user, or a fresh unsaved one, so Save
        /// always has a record to fill. If several rows match, the first one returned is used.
        /// </summary>
        private UserSettings GetSettings()
        {
            var filter = Filter<UserSettings>
                .Where(x => x.Section).IsEqualTo(typeof(T).Name)
                .And(x => x.Key).IsEqualTo(this.Section)
                .And(x => x.UserID).IsEqualTo(Provider.UserID);
            return Provider.Query(filter, Columns.All<UserSettings>()).ToObjects<UserSettings>()
                .FirstOrDefault() ?? NewSettings();
        }

        /// <summary>
        /// For example, section "Main" and user "u1" give the key "Main.u1".
        /// </summary>
        private string GetKey(string section = null)
        {
            section = section ?? this.Section;
            return $"{section}.{Provider.UserID}";
        }

        /// <summary>
        /// With useCache, a cached object is returned as-is without reading the database. Otherwise
        /// a missing row or empty Contents yields a new T. A deserialized BaseObject has
        /// CommitChanges called so that it starts with no pending changes. The result is cached
        /// even when it is a default new T.
        /// </summary>
        public override T Load(bool useCache = true)
        {
            if (useCache)
            {
                var entity = ConfigurationCache.Check<T>(ConfigurationCacheType.User, GetKey());
                if (entity != null)
                {
                    return entity;
                }
            }
            T result = new T();
            var record = GetSettings();
            if (!string.IsNullOrEmpty(record.Contents))
            {
                result = Serialization.Deserialize<T>(record.Contents, false);
                if (result is BaseObject obj)
                {
                    obj.CommitChanges();
                }
            }
            ConfigurationCache.Add(ConfigurationCacheType.User, GetKey(), result);
            return result;
        }

        /// <summary>
        /// Reads every row of T for this user, or only the given sections, in one query sorted by
        /// key.
        /// </summary>
        public override Dictionary<string, T> LoadAll(IEnumerable<string> sections = null)
        {
            Dictionary<string, T> records = new Dictionary<string, T>();
            
            var filter = Filter<UserSettings>
                .Where(x => x.Section).IsEqualTo(typeof(T).Name)
                .And(x => x.UserID).IsEqualTo(Provider.UserID);

            // Holds the requested sections that have no stored row. Each is cached as a new T, so
            // a later cached Load of that section skips the database, but none of them is added to
            // the returned dictionary.
            HashSet<string> remainder = null;
            if (sections != null)
            {
                var arrsections = sections.AsArray();
                filter.And(x => x.Key).InList(arrsections);
                remainder = arrsections.ToHashSet();
            }

            // Only Key and Contents are fetched, because nothing else is read below.
            var columns = Columns.None<UserSettings>()
                .Add(x => x.Key, x => x.Contents);
            foreach (var item in Provider.Query(filter, columns, new SortOrder<UserSettings>(x => x.Key)).ToObjects<UserSettings>())
            {
                var result = Serialization.Deserialize<T>(item.Contents, false);
                if (result is BaseObject obj)
                {
                    obj.CommitChanges();
                }
                // Because this is an indexer assignment, a duplicate key keeps the object from the
                // later row.
                records[item.Key] = result;
                ConfigurationCache.Add(ConfigurationCacheType.User, GetKey(item.Key), result);
                remainder?.Remove(item.Key);
            }

            if (remainder != null)
            {
                foreach (var section in remainder)
                {
                    ConfigurationCache.Add(ConfigurationCacheType.User, GetKey(section), new T());
                }
            }

            return records;
        }

        /// <summary>
        /// The cache is written first; then the existing or new row is fetched, and its Contents is
        /// replaced with the serialized object.
        /// </summary>
        public override void Save(T obj)
        {
            ConfigurationCache.Add(ConfigurationCacheType.User, GetKey(), obj);
            var record = GetSettings();
            record.Contents = Serialization.Serialize(obj, false);
            Provider.Save(record);
        }

        /// <summary>
        /// With reset, stored rows are not looked up, so every entry gets a new row from
        /// NewSettings. Otherwise, rows for the given keys are fetched and updated in place.
        /// ToDictionary throws if two stored rows share a key.
        /// </summary>
        public override void SaveAll(Dictionary<string, T> objs, bool reset = false)
        {
            foreach (var (section, item) in objs)
            {
                ConfigurationCache.Add(ConfigurationCacheType.User, GetKey(section), item);
            }

            var existing = reset ? new Dictionary<string, UserSettings>() : Provider.Query(Filter<UserSettings>
                .Where(x => x.Section).IsEqualTo(typeof(T).Name)
                .And(x => x.Key).InList(objs.Keys.ToArray())
                .And(x => x.UserID).IsEqualTo(Provider.UserID),
                Columns.All<UserSettings>()
            ).ToObjects<UserSettings>().ToDictionary(x => x.Key, x => x);

            var records = new List<UserSettings>(objs.Count);
            foreach (var (section, item) in objs)
            {
                var json = Serialization.Serialize(item, false);
                if (!existing.TryGetValue(section, out var record))
                {
                    record = NewSettings(section);
                }
                record.Contents = json;
                records.Add(record);
            }

            // All new and updated rows are written in a single provider call.
            Provider.Save(records);
        }

        /// <summary>
        /// Clears the cache entry, then loads the matching row. A load failure is logged and
        /// treated as no row, so nothing is deleted. The callback is passed to the provider only
        /// when a row is found.
        /// </summary>
        public override void Delete(Action<Exception> callback = null)
        {
            ConfigurationCache.Clear<T>(ConfigurationCacheType.User, GetKey());
            var settingsFilter = Filter<UserSettings>
                .Where(x => x.Section).IsEqualTo(typeof(T).Name)
                .And(x => x.Key).IsEqualTo(Section)
                .And(x => x.UserID).IsEqualTo(Provider.UserID);
            UserSettings settings;
            try
            {
                settings = Provider.Load(settingsFilter).FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.Send(LogType.Error, Provider.UserID, "Error in UserConfiguration.Delete(): " + e.FormatException());
                settings = null;
            }
            if (settings != null)
            {
                Provider.Delete(settings, callback);
            }
        }

        /// <summary>
        /// Lists the keys of this user's rows for T, sorted, reading only the Key column.
        /// </summary>
        public override string[] Sections()
        {
            var filter = Filter<UserSettings>
                .Where(x => x.Section).IsEqualTo(typeof(T).Name)
                .And(x => x.UserID).IsEqualTo(Provider.UserID);
            var columns = Columns.None<UserSettings>()
                .Add(x => x.Key);
            // Distinct collapses any duplicate rows for the same section.
            var records = Provider.Query(filter, columns, new SortOrder<UserSettings>(x => x.Key))
                .Rows
                .Select(r => r.Get<UserSettings, string>(c => c.Key))
                .Distinct()
                .ToArray();
            return records;
        }
    }
}
