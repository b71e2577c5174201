/*
 * Runs registered update scripts to bring stored data from the version recorded in the database up
 * to the running application's version. Scripts are registered per version into a shared static
 * map. Migration sorts those versions, runs every script for each version above the database
 * version and up to the target, and stops at the first failing script. The reached version is then
 * written to the database-version settings row, except for development builds, so
 * RegisterUpdateScript calls must come before MigrateDatabase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Configuration;
using ObmeLor.Core;

namespace ObmeLor.Database;

public static class DataUpdater
{
    /// <summary>
    /// Scripts grouped by the version they migrate to; scripts sharing a version run in
    /// registration order.
    /// </summary>
    private static Dictionary<VersionNumber, List<DatabaseUpdateScript>> updateScripts = new();
    
    public static void RegisterUpdateScript<TUpdater>() where TUpdater : DatabaseUpdateScript, new()
    {
        // An instance is created only to read its Version; registering the same type twice queues
        // it twice.
        var updater = new TUpdater();
        if (!updateScripts.TryGetValue(updater.Version, out var list))
        {
            list = new List<DatabaseUpdateScript>();
            updateScripts[updater.Version] = list;
        }
        list.Add(updater);
    }

    private static bool MigrateDatabase(VersionNumber fromVersion, VersionNumber toVersion, out VersionNumber newVersion)
    {
        var versions = updateScripts.Keys.ToList();
        versions.Sort();
        newVersion = fromVersion;
        int? fromIndex = default;
        // Finds the first registered version strictly above fromVersion; scripts at fromVersion
        // itself are treated as already applied.
        foreach (var (i, version) in versions.Select((x, i) => (i, x)))
        {
            if (version > fromVersion)
            {
                fromIndex = i;
                break;
            }
        }
        if (fromIndex.HasValue && fromVersion<toVersion)
        {
            Logger.Send(LogType.Information, "", $"Updating database from {fromVersion} to {toVersion}");
            for (int i = fromIndex.Value; i < versions.Count; i++)
            {
                var version = versions[i];
                
                // Example: with scripts at 1.0, 1.2 and 2.0, fromVersion 1.0 and toVersion 1.5 run
                // only 1.2, which leaves newVersion at 1.2.
                if (toVersion < version)
                    break;
                
                Logger.Send(LogType.Information, "", $"Executing update to {version}");
                foreach (var updater in updateScripts[version])
                {
                    if (!updater.Update())
                    {
                        Logger.Send(LogType.Error, "", "Script failed, cancelling migration");
                        // newVersion stays at the last fully completed version, so the caller can
                        // still record partial progress.
                        return false;
                    }
                }
                newVersion = version;
            }
            Logger.Send(LogType.Information, "", "Data migration complete!");
            
        }

        // A release build newer than fromVersion records its own version even with no scripts; a
        // development build records only the last script version.
        if (!toVersion.IsDevelopmentVersion && fromVersion < toVersion)
        {
            newVersion = toVersion;
        }
        return true;
    }

    private static void UpdateVersionNumber(VersionNumber version)
    {
        if (version.IsDevelopmentVersion)
            return;
        
        var versionSettings = DbFactory.GetVersionSettings();
        versionSettings.Version = version.ToString();
        var data =
            DbFactory.NewProvider(Logger.Main).Query<GlobalSettings>(
                Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DatabaseVersion"), null).Rows.FirstOrDefault()
                ?.ToObject<GlobalSettings>() ?? new GlobalSettings { Section = "DatabaseVersion", Key = "" };

        // Keeps the previous Contents as its original value so the save treats Contents as
        // changed.
        data.OriginalValueList["Contents"] = data.Contents;
        
        data.Contents = Serialization.Serialize(versionSettings);
        
        DbFactory.NewProvider(Logger.Main).Save(data);
    }

    public static bool MigrateDatabase()
    {
        try
        {
            var dbVersion = DbFactory.GetDatabaseVersion();
            var appVersion = VersionNumber.Parse(CoreUtils.GetVersion());

            var result = MigrateDatabase(dbVersion, appVersion, out var newVersion);

            // The version is written even when migration failed, recording how far it got.
            if (newVersion != dbVersion)
            {
                UpdateVersionNumber(newVersion);
            }

            return result;
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", "Error while migrating database: " + CoreUtils.FormatException(ex));
            return false;
        }
    }

    public static bool DoSpecificMigration(VersionNumber from, VersionNumber to)
    {
        try
        {
            // The reached version is discarded, so the stored database version is left as it was.
            return MigrateDatabase(from, to, out _);
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", "Error while migrating database: " + CoreUtils.FormatException(ex));
            return false;
        }
    }
}
