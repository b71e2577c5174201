/*
 * Runs database startup and gives static access to stores, settings and licensing. Start hands the
 * entity types to the provider factory and starts it, loads or creates metadata, and runs
 * migration. It then checks the license and starts a repeating recheck, sets up the stores and
 * compiles the stored scripts. License results set a shared read-only flag that callers read
 * through IsReadOnly. FindStore picks a registered store type or the default generic store for an
 * entity, and QueryMultiple runs several queries over those stores in parallel. The supported
 * entity list is read once from a local configuration file and then cached.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using System.Timers;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.Mail;
using ObmeLor.Scripting;

namespace ObmeLor.Database
{
    public static class DbFactory
    {
        /// <summary>
        /// Maps each entity name to an enabled flag. LoadSupportedTypes loads it from, and saves it
        /// to, a LocalConfiguration.
        /// </summary>
        private class ModuleConfiguration : Dictionary<string, bool>, ILocalConfigurationSettings
        {
            public ModuleConfiguration() { }
        }
        
        
        /// <summary>
        /// Keyed by the script's section and its script type, joined by a space. It holds only
        /// scripts that compiled, and LoadScripts clears and rebuilds it each time it runs.
        /// </summary>
        public static Dictionary<string, ScriptDocument> LoadedScripts = new Dictionary<string, ScriptDocument>();
        
        /// <summary>
        /// Holds a blank instance until CheckMetadata replaces it with the stored or newly saved
        /// metadata during Start.
        /// </summary>
        private static DatabaseMetadata MetaData { get; set; } = new DatabaseMetadata();

        public static Guid ID
        {
            get { return MetaData.DatabaseID; }
            // Each assignment is written to the database at once through SaveMetadata, so a
            // provider factory must already be set.
            set
            {
                MetaData.DatabaseID = value;
                SaveMetadata();
            }
        }

        private static IProviderFactory _providerFactory = null;
        public static IProviderFactory ProviderFactory { 
            get
            {
                // Throws when no factory has been assigned; callers can test IsProviderSet first
                // to avoid the exception.
                return _providerFactory ?? throw new Exception("Provider is not set");
            }
            set 
            {
                _providerFactory = value;
            }
        }

        public static bool IsProviderSet => _providerFactory != null;

        public static string ColorScheme { get; set; }
        public static byte[] Logo { get; set; }

        public static int RestPort { get; set; } // Can be 0 if has not been set.
        public static int RPCPort { get; set; } // Can be 0 if has not been set.

        /// <summary>
        /// Returns all available Entity Types
        /// 
        /// </summary>
        public static IEnumerable<Type> Entities => CoreUtils.Entities.Where(x => x.HasInterface<IPersistent>());
        
        
        /// <summary>
        /// After SetStoreTypes, this holds only concrete, non-generic classes that implement
        /// IStore.
        /// </summary>
        private static Type[] stores = Array.Empty<Type>();
        public static Type[] Stores { get => stores; set => SetStoreTypes(value); }
        /// <summary>
        /// Must be an open generic type with one type parameter, because FindStore closes it over
        /// the entity type with MakeGenericType.
        /// </summary>
        public static Type DefaultStore { get; set; } = typeof(Store<>);

        public static ICoreMailer Mailer { get; set; } = null;

        public static DateTime Expiry { get; set; }

        public static IProvider NewProvider(Logger logger)
        {
            return ProviderFactory.NewProvider(logger);
        }

        /// <summary>
        /// The order matters: metadata and migration need the factory started, and the license is
        /// settled before stores and scripts are set up. The read-only flag is cleared first, so a
        /// failing license check logs the switch into read-only mode again.
        /// </summary>
        public static void Start(Type[] types = null)
        {
            CoreUtils.CheckLicensing();
            _readOnly = false;

            // Given types are merged with the non-abstract types of the core assembly, and then
            // only concrete, non-generic Entity subclasses are kept.
            if (types != null)
            {
                // Adds all extra types that live in the core library.
                ProviderFactory.Types = types.Concat(CoreUtils.IterateTypes(typeof(CoreUtils).Assembly).Where(x => !x.IsAbstract))
                    .Where(x => x.IsClass && ! x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray();
            }
            else
            {
                // Without explicit types, the IPersistent entity types are used, with the same
                // filter.
                ProviderFactory.Types = Entities.Where(x => x.IsClass && ! x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToArray();
            }

            ProviderFactory.Start();
            CheckMetadata();

            // A failed migration throws here, so the license timer, the stores and the script
            // cache are never set up.
            if (!DataUpdater.MigrateDatabase())
            {
                throw new Exception("Database migration failed. Aborting startup");
            }

            AssertLicense();
            // The timer repeats every LicenseCheckInterval, so AssertLicense keeps running after
            // startup.
            BeginLicenseCheckTimer();

            InitStores();
            LoadScripts();
        }

        /// <summary>
        /// Returns the stored DatabaseVersion row if there is one. Otherwise it builds a version
        /// from the running build and stores it, unless that version is unknown.
        /// </summary>
        public static DatabaseVersion GetVersionSettings(IProviderFactory factory = null)
        {
            var provider = (factory ?? ProviderFactory).NewProvider(Logger.New());
            // Only the first row in the DatabaseVersion section is used.
            var versionSetting = provider.Query<GlobalSettings>(Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DatabaseVersion"), null, null, null).Rows.FirstOrDefault()?.ToObject<GlobalSettings>();
            if (versionSetting != null)
            {
                return Serialization.Deserialize<DatabaseVersion>(versionSetting.Contents);
            }
            else
            {
                var nuVersionSetting = new GlobalSettings()
                {
                    Section = "DatabaseVersion",
                    Key = ""
                };
                var version = CoreUtils.GetVersion();
                var nuVersion = new DatabaseVersion()
                {
                    Version = version,
                };
                if (version != "???")
                { //only save to database if version information is available. Otherwise will overwrite old details needed to update the database
                    nuVersionSetting.Contents = Serialization.Serialize(nuVersion);
                    provider.Save(nuVersionSetting);
                }
                return nuVersion;
            }
        }

        public static VersionNumber GetDatabaseVersion(IProviderFactory factory=null)
        {
            return VersionNumber.Parse(GetVersionSettings(factory).Version);
        }
        
        /// <summary>
        /// Caches the parsed version. The first read of VersionNumber queries the database through
        /// the default factory, and later reads return the cached value even if the stored version
        /// changes.
        /// </summary>
        private static VersionNumber? _versionNumber = null;
        public static VersionNumber VersionNumber
        {
            get
            {
                if (_versionNumber == null)
                {
                    _versionNumber = GetDatabaseVersion();
                }
                return _versionNumber;
            }
        }


        /// <summary>
        /// Serializes the whole MetaData object into the DatabaseMetadata section under an empty
        /// key.
        /// </summary>
        private static void SaveMetadata()
        {
            var data = new GlobalSettings()
            {
                Section = "DatabaseMetadata",
                Key = "",
                Contents = Serialization.Serialize(MetaData),
            };
            ProviderFactory.NewProvider(Logger.Main).Save(data);
        }

        /// <summary>
        /// Loads the stored metadata. If there is no row, or its contents deserialize to null,
        /// fresh metadata is created and saved so the next start finds it.
        /// </summary>
        private static void CheckMetadata()
        {
            var data = ProviderFactory.NewProvider(Logger.Main).Query<GlobalSettings>(Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DatabaseMetadata"), null, null, null)
                .Rows.FirstOrDefault()?.ToObject<GlobalSettings>();
            
            var metadata = data is not null ? Serialization.Deserialize<DatabaseMetadata>(data.Contents) : null;

            if (metadata == null)
            {
                MetaData = new DatabaseMetadata();
                SaveMetadata();
            }
            else
            {
                MetaData = metadata;
            }
        }

        private enum LicenseValidation
        {
            Valid,
            Missing,
            Expired,
            Corrupt,
            Tampered,
        }

        /// <summary>
        /// Runs its checks in order and returns the first failure: no license row, then a decrypt
        /// failure, a device fingerprint mismatch, a provider URL mismatch, or a listed tracking ID
        /// that is absent. The expiry date is checked last. The out value stays DateTime.MinValue
        /// unless every earlier check passes.
        /// </summary>
        private static LicenseValidation CheckLicenseValidity(out DateTime expiry)
        {
            var provider = ProviderFactory.NewProvider(Logger.New());
            expiry = DateTime.MinValue;

            // Only the first License record loaded is considered.
            var license = provider.Load<License>(null, null, null).FirstOrDefault();
            if(license == null)
                return LicenseValidation.Missing;
            
            if(!LicenseUtils.TryDecryptLicense(license.Data, out var data, out var error))
                return LicenseValidation.Corrupt;
            
            if(!DeviceIdentifier.DeviceID.Value().Equals(data.Fingerprint))
                return LicenseValidation.Tampered;
            
            if(!ProviderFactory.URL.Equals(data.Path))
                return LicenseValidation.Tampered;

            // Fetches only the ID column of the tracking rows named in the license. Every ID in
            // the license must be among the results.
            var tracking = provider.Query<UserTracking>(Filter<UserTracking>.Where(x => x.ID).InList(data.UserTrackingItems), 
                Columns.None<UserTracking>().Add(x => x.ID), 
                null, 
                null).Rows.Select(r => r.Get<UserTracking,Guid>(c => c.ID)).ToArray();
            foreach (var item in data.UserTrackingItems)
            {
                if (! tracking.Contains(item))
                    return LicenseValidation.Tampered;
            }

            expiry = data.Expiry;
            // Compares against local time, not UTC.
            if(data.Expiry < System.DateTime.Now)
                return LicenseValidation.Expired;
            
            return LicenseValidation.Valid;
        }

        /// <summary>
        /// Set by BeginReadOnly, cleared by EndReadOnly, and reset by Start.
        /// </summary>
        private static bool _readOnly = false;
        public static bool IsReadOnly => _readOnly;
        /// <summary>
        /// Called when a valid license is found while the database is read-only, i.e. when the database leaves read-only mode.
        /// </summary>
        public static event Action OnLicenseValid;
        private static void LogRenew(string message)
        {
            LogImportant(message + " Please renew your license before then, or your database will go into read-only mode; it will be locked for saving anything until you renew your license. For help with renewing your license, please see the documentation at https://support.example/wiki/index.php/License_Renewal.");
        }
        
        public static void LogReadOnly()
        {
            LogImportant("Your database is in read-only mode; please renew your license to enable database updates.");
        }
        /// <summary>
        /// Counts calls since the last repeated warning; multiplying by the interval gives the
        /// elapsed time. With a ten-minute interval, a count of 6 equals one hour and a count of 12
        /// equals two hours.
        /// </summary>
        private static int _expiredLicenseCounter = 0;
        private static TimeSpan LicenseCheckInterval = TimeSpan.FromMinutes(10);
        
        /// <summary>
        /// Warnings for the same day or less than a day away are logged on every call. The 1–3 day
        /// warning repeats hourly, the 3–7 day warning every two hours, and nothing is logged for a
        /// week or more. The counter goes up on every call.
        /// </summary>
        private static void LogLicenseExpiry(DateTime expiry)
        {
            // Compares calendar dates. For example, at 23:00 an expiry at 01:00 tomorrow is not
            // "today", but diff is about 0.08, so the less-than-a-day message is used.
            if (expiry.Date == DateTime.Today)
            {
                LogRenew($"Your database license is expiring today at {expiry:HH:mm}!");
            }
            else
            {
                var diff = (expiry - DateTime.Now).TotalDays;
                if (diff < 1)
                {
                    LogRenew($"Your database license will expire in less than a day, on the {expiry:dd MMM yyyy} at {expiry:hh:mm:tt}.");
                }
                else if (diff < 3)
                {
                    // Worked example: the count is reset to 0 and then raised to 1 at the end of
                    // this call. It reaches 6 again on the sixth later call, about 60 minutes on,
                    // when the warning repeats.
                    if ((_expiredLicenseCounter * LicenseCheckInterval).TotalHours >= 1)
                    {
                        LogRenew($"Your database license will expire in less than three days, on the {expiry:dd MMM yyyy} at {expiry:hh:mm:tt}.");
                        _expiredLicenseCounter = 0;
                    }
                }
                else if (diff < 7)
                {
                    if ((_expiredLicenseCounter * LicenseCheckInterval).TotalHours >= 2)
                    {
                        LogRenew($"Your database license will expire in less than a week, on the {expiry:dd MMM yyyy} at {expiry:hh:mm:tt}.");
                        _expiredLicenseCounter = 0;
                    }
                }
            }
            _expiredLicenseCounter++;
        }

        /// <summary>
        /// Logs only on the switch from writable to read-only, so repeated failed checks do not
        /// repeat this message.
        /// </summary>
        private static void BeginReadOnly()
        {

            if (!IsReadOnly)
            {
                LogImportant("Your database is now in read-only mode, since your license is invalid; you will be unable to save any records to the database until you renew your license. For help with renewing your license, please see the documentation at https://support.example/wiki/index.php/License_Renewal.");
            }
            _readOnly = true;
        }

        /// <summary>
        /// Raises OnLicenseValid only when leaving read-only mode. A valid license while the
        /// database is already writable changes nothing.
        /// </summary>
        private static void EndReadOnly()
        {
            if (IsReadOnly)
            {
                LogImportant("Valid license found; the database is no longer read-only.");
                _readOnly = false;
                OnLicenseValid?.Invoke();
            }
        }

        /// <summary>
        /// With AutoReset true the timer keeps firing. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, so timer checks run alongside other code.
        /// </summary>
        private static System.Timers.Timer LicenseTimer = new System.Timers.Timer(LicenseCheckInterval.TotalMilliseconds) { AutoReset = true };

        private static void BeginLicenseCheckTimer()
        {
            LicenseTimer.Elapsed += LicenseTimer_Elapsed;
            LicenseTimer.Start();
        }

        /// <summary>
        /// When false, timer ticks are ignored and the license is not rechecked.
        /// </summary>
        private static bool _checkingLicense = true;

        private static void LicenseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (!_checkingLicense)
            {
                return;
            }

            AssertLicense();
        }

        /// <summary>
        /// Called once by Start and then on each timer tick. A valid license logs any expiry
        /// warning and leaves read-only mode; every failure logs its reason and enters read-only
        /// mode.
        /// </summary>
        public static void AssertLicense()
        {
            var validity = CheckLicenseValidity(out var expiry);

            switch (validity)
            {
                default:
                    break;
                case LicenseValidation.Valid:
                    LogLicenseExpiry(expiry);
                    EndReadOnly();
                    break;
                case LicenseValidation.Missing:
                    LogImportant("Database is unlicensed!");
                    BeginReadOnly();
                    break;
                case LicenseValidation.Expired:
                    LogImportant("Database license has expired!");
                    BeginReadOnly();
                    break;
                case LicenseValidation.Corrupt:
                    LogImportant("Database license is corrupt - you will need to renew your license.");
                    BeginReadOnly();
                    break;
                case LicenseValidation.Tampered:
                    LogImportant("Database license has been tampered with - you will need to renew your license.");
                    BeginReadOnly();
                    break;
            }
        }

        private static void LogInfo(string message)
        {
            Logger.Send(LogType.Info, "", message);
        }

        private static void LogImportant(string message)
        {
            Logger.Send(LogType.Important, "", message);
        }

        private static void LogError(string message)
        {
            Logger.Send(LogType.Error, "", message);
        }

        /// <summary>
        /// Creates one instance of each registered store type, gives it a new provider and the main
        /// logger, and calls Init. The instances are dropped afterwards.
        /// </summary>
        public static void InitStores()
        {
            foreach (var storeType in stores)
            {
                // SetStoreTypes has already checked that every type implements IStore.
                var store = Activator.CreateInstance(storeType) as IStore;
                store.Provider = ProviderFactory.NewProvider(Logger.Main);
                store.Logger = Logger.Main;
                store.Init();
            }
        }

        /// <summary>
        /// Finds the appropriate store for the given entity type (and creates the store)
        /// </summary>
        /// 
        public static IStore FindStore(Type type, Guid userguid, string userid, Platform platform, string version, Logger logger)
        {
            // Builds Store<T> closed over the requested entity type. A registered store matches if
            // it derives from that type, and the first match in array order is used.
            var anyType = typeof(Store<>).MakeGenericType(type);
            
            // Example: for an entity with no derived store registered, the default Store<> is
            // closed over that entity type.
            var stype = Stores.Where(myType => myType.IsSubclassOf(anyType)).FirstOrDefault() ?? DefaultStore.MakeGenericType(type);
            
            var store = Activator.CreateInstance(stype) as IStore;
            store.Provider = ProviderFactory.NewProvider(logger);
            store.UserGuid = userguid;
            store.UserID = userid;
            store.Platform = platform;
            store.Version = version;
            store.Logger = logger;
            return store;
        }

        /// <summary>
        /// Finds the appropriate store for the given entity type and returns it as IStore<T> so as to support Linq operations
        /// </summary>
        public static IStore<TEntity> FindStore<TEntity>(Guid userguid, string userid, Platform platform, string version, Logger logger)
            where TEntity : Entity, new()
        {
            // Returns null if the store found does not implement IStore<TEntity>.
            return FindStore(typeof(TEntity), userguid, userid, platform, version, logger) as IStore<TEntity>;
        }

        /// <summary>
        /// Each query part is cast to its typed form with as, so a part built for another entity
        /// type becomes null.
        /// </summary>
        private static CoreTable DoQueryMultipleQuery<TEntity>(IQueryDef query, Guid userguid, string userid, Platform platform, string version, Logger logger)
            where TEntity : Entity, new()
        {
            return FindStore<TEntity>(userguid, userid, platform, version, logger).Query(query.Filter as Filter<TEntity>, query.Columns as Columns<TEntity>, query.SortOrder as SortOrder<TEntity>, null);
        }
        
        /// <summary>
        /// Runs multiple queries in parallel, returning the result of each query as a CoreTable.
        /// </summary>
        public static Dictionary<string, CoreTable> QueryMultiple(Dictionary<string, IQueryDef> queries, Guid userguid, string userid, Platform platform, string version, Logger logger)
        {
            Dictionary<string, CoreTable> result = new Dictionary<string, CoreTable>();
            
            // Looked up by reflection so it can be closed over each query's runtime entity type.
            var queryMethod = typeof(DbFactory).GetMethod(nameof(DoQueryMultipleQuery), BindingFlags.NonPublic | BindingFlags.Static);

            List<Task> tasks = new List<Task>();
            
            foreach (var item in queries)
            {
                // Each query runs on its own task, and each lambda captures its own loop item.
                tasks.Add(Task.Run(() =>
                {
                    // The method is static, so Invoke ignores the first argument.
                    var table = queryMethod.MakeGenericMethod(item.Value.Type).Invoke(ProviderFactory, new object[]
                    {
                        item.Value, userguid, userid, platform, version, logger
                    }) as CoreTable;
                    // The lock is needed because tasks write to the shared Dictionary at the same
                    // time, and Dictionary does not support concurrent writes.
                    lock (result)
                    {
                        result[item.Key] = table;
                    }
                }));
            }

            // Blocks until every query finishes. If any task throws, WaitAll throws an
            // AggregateException and no results are returned.
            Task.WaitAll(tasks.ToArray());

            return result;
        }

        /// <summary>
        /// Filled on the first call to SupportedTypes or IsSupported and never reset, so later
        /// edits to the module configuration are not seen by this process.
        /// </summary>
        private static Type[] _dbtypes = null;

        public static IEnumerable<string> SupportedTypes()
        {
            if (_dbtypes == null)
            {
                _dbtypes = LoadSupportedTypes();
            }

            // Dots in entity names become underscores, so a name like "A.B" is returned as "A_B".
            return _dbtypes.Select(x => x.EntityName().Replace(".", "_"));
        }
        
        /// <summary>
        /// Keeps each entity enabled in the module configuration and adds new entity names as
        /// enabled. The file is saved only when a name was added.
        /// </summary>
        private static Type[] LoadSupportedTypes()
        {
            List<Type> result = new List<Type>();
            
            // A local configuration named after the database path holds a dictionary of entity name to boolean
            // that determines whether an entity is enabled or not
           
            var url = ProviderFactory.URL.ToLower();

            var configuration = new LocalConfiguration<ModuleConfiguration>(Path.GetDirectoryName(url) ?? "",
                Path.GetFileName(url));
            var saveRequired = false;
            var moduleConfig = configuration.Load();
            foreach (var type in Entities)
            {   
                var typeName = type.EntityName();
                
                if (moduleConfig.TryGetValue(typeName, out var enabled))
                {
                    if (enabled)
                    {
                        result.Add(type);
                    }
                    else
                    {
                        Logger.Send(LogType.Info, "", $"Entity [{typeName}] is disabled");
                    }
                }
                else
                {
                    // Unknown entities default to enabled and are written back, so after one run
                    // the file lists every entity.
                    moduleConfig[typeName] = true;
                    result.Add(type);
                    saveRequired = true;
                }
            }

            if (saveRequired)
            {
                configuration.Save(moduleConfig);
            }
            
            return result.ToArray();
        }
        
        public static bool IsSupported<T>()
            where T : Entity
        {
            if (_dbtypes == null)
            {
                _dbtypes = LoadSupportedTypes();
            }            
            return _dbtypes.Contains(typeof(T));
        }

        /// <summary>
        /// Rebuilds the script cache from the database, loading only the script types listed in the
        /// filter.
        /// </summary>
        public static void LoadScripts()
        {
            Logger.Send(LogType.Info, "", "Loading Script Cache...");
            
            LoadedScripts.Clear();
            foreach (var script in ProviderFactory.NewProvider(Logger.Main)
                         .Load(Filter<Script>.Where(x => x.ScriptType).IsEqualTo(ScriptType.Method)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.Data)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.Test)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.API)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.Notifications)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.Job)
                             .Or(x => x.ScriptType).IsEqualTo(ScriptType.Library),null,null))
            {
                // Two scripts with the same section and type share a key, so the one loaded later
                // replaces the earlier one.
                var section = $"{script.Section} {script.ScriptType.ToString()}";
                var document = new ScriptDocument(script.Code);
                // A script that fails to compile is logged with the compiler result and left out
                // of the cache. Since the cache was cleared above, it has no entry at all.
                if (document.Compile())
                {
                    Logger.Send(LogType.Info, "", $"- {script.Section}.{script.ScriptType.ToString()} Compiled Successfully");
                    LoadedScripts[section] = document;
                }
                else
                {
                    Logger.Send(LogType.Error, "", $"- {script.Section}.{script.ScriptType.ToString()} Compile Exception:\n{document.Result}");
                }
            }

            Logger.Send(LogType.Info, "", "Loading Script Cache Complete");
        }

        /// <summary>
        /// Silently drops non-class, abstract and generic types, then throws if any remaining type
        /// lacks IStore. The stores field is assigned only after every type passes, so a throw
        /// leaves the previous set in place.
        /// </summary>
        private static void SetStoreTypes(Type[] types)
        {
            types = types.Where(myType => myType.IsClass && ! myType.IsAbstract && ! myType.IsGenericType).ToArray();
            foreach (var type in types)
            {
                // GetInterfaces also returns interfaces inherited from base types.
                if (! type.GetInterfaces().Contains(typeof(IStore)))
                {
                    throw new Exception($"{type.Name} is not a valid store");
                }
            }

            stores = types;
        }
    }
}
