/*
 * Upgrades SQLite database files to version 9, either as a copy the user saves or in place for
 * each configured database server. Both paths point the static DbFactory at one file by setting
 * Stores, DefaultStore and ProviderFactory before calling Start, so only one database is active at
 * a time. After start, the version settings are serialized into the GlobalSettings row whose
 * Section is "DatabaseVersion".
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.Logging;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using System.Runtime.InteropServices;
using Selnoto.Stores;
using Microsoft.Win32;
using PRSServices;

namespace PRSServer.Forms.Version9Update;

public static class UpdateDatabaseFiles
{
    /// <summary>
    /// Returns false if the dialog is cancelled or the update does not succeed. The suggested name
    /// adds "_v9" in the source folder, e.g. C:\data\prs.dbs becomes C:\data\prs_v9.dbs. This must
    /// be called on a UI thread, because the continuation uses
    /// TaskScheduler.FromCurrentSynchronizationContext.
    /// </summary>
    public static bool UpdateDatabaseFileToV9(DatabaseServerProperties properties)
    {
        var fileDialog = new SaveFileDialog()
        {
            FileName = Path.Combine(Path.GetDirectoryName(properties.FileName) ?? "",
                Path.GetFileNameWithoutExtension(properties.FileName) + "_v9.dbs"),
            Filter = "Database Files (*.dbs)|*.dbs",
            OverwritePrompt = true
        };
        var fileResult = fileDialog.ShowDialog();
        if (fileResult is false) return false;

        // The console is created before the task starts so that the task can set its title.
        var console = new EventConsole("Loading Data...");

        Task.Run(() =>
        {
            // Every concrete, non-generic class in the loaded assemblies that implements IStore
            // becomes one of DbFactory's stores.
            var types =  CoreUtils
                .TypeList(AppDomain.CurrentDomain.GetAssemblies(), myType =>
                    myType.IsClass && !myType.IsAbstract && !myType.IsGenericType &&
                    myType.GetInterfaces().Contains(typeof(IStore)))
                .ToArray(); 
            void UpdateConsoleTitle(string message)
            {
                // Runs on a thread-pool thread, so each title change is marshalled to the
                // console's dispatcher.
                console.Dispatcher.BeginInvoke(() =>
                {
                    console.Title = message;
                });
            }
            UpdateConsoleTitle($"Copying database file...");
            // Only the copy is upgraded; if the target file already exists, it is overwritten.
            File.Copy(properties.FileName, fileDialog.FileName, true);
            // This factory only reads the starting version for the title. A new factory is built
            // after the stores are set.
            var containerA = new SQLiteProviderFactory(fileDialog.FileName);
            var versionStart = DbFactory.GetDatabaseVersion(containerA);
            UpdateConsoleTitle($"Updating database file '{Path.GetFileName(fileDialog.FileName)}' from version {versionStart}");
            DbFactory.Stores = types;

            DbFactory.DefaultStore = typeof(BaseStore<>);

            containerA = new SQLiteProviderFactory(fileDialog.FileName);

            // Only non-generic classes deriving from Entity, taken from DbFactory.Entities, are
            // given to the provider.
            containerA.Types = DbFactory.Entities.Where(x => x is { IsClass: true, IsGenericType: false } && x.IsSubclassOf(typeof(Entity))).ToArray();
            
            DbFactory.ProviderFactory = containerA;

            DbFactory.Start();

            containerA.InitializeNulls();

            var dbSettingsA = DbFactory.GetVersionSettings(containerA);

            // The stored version is set to 9.0 in this path.
            dbSettingsA.Version = new VersionNumber(9,0).ToString();

			var global = containerA.NewProvider(Logger.Main).Query<GlobalSettings>(
                Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DatabaseVersion")).Rows.FirstOrDefault()?.ToObject<GlobalSettings>();

            // If the row is missing, it is created with an empty Key.
            if (global is null)
            {
                global = new GlobalSettings { Section = "DatabaseVersion", Key = "" };
            }
            
            // The old Contents are kept as the original value before they are replaced.
            global.OriginalValueList["Contents"] = global.Contents;
            global.Contents = Serialization.Serialize(dbSettingsA, false);
            containerA.NewProvider(Logger.Main).Save(global);

			// Passes every CustomProperty record loaded from the upgraded file to
			// DatabaseSchema.Unload.
			DatabaseSchema.Unload(containerA.NewProvider(Logger.Main).Load<CustomProperty>());
        }).ContinueWith(t =>
        {
            // The console closes with true only when the task completed without an exception.
            console.DialogResult = t.Exception is null;
            if (t.Exception != null)
            {
                MessageWindow.ShowError("An error occurred while updating database file.", t.Exception, "Error");
            }
        }, TaskScheduler.FromCurrentSynchronizationContext());

        // Blocks while the continuation runs on this thread's context; setting DialogResult there
        // closes the window.
        var result = console.ShowDialog();
        
        if (result is true)
        {
            MessageWindow.ShowMessage("Updated database file saved to " + fileDialog.FileName, "Complete", null);
            return true;
        }
        
        return false;
    }

    /// <summary>
    /// Updates every configured database server whose major version is below targetMajorVersion.
    /// For example, with 9 a file at 8.x is updated and one at 9.x is skipped. Non-database
    /// configurations, and those without DatabaseServerProperties, are skipped as well. Any
    /// exception that reaches this method shows an error and returns false.
    /// </summary>
    public static bool UpdateDatabases(int targetMajorVersion)
    {
        try
        {
            Progress.ShowModal("Loading Data", (progress) =>
            {
                var configurations =
                    PRSService.GetConfiguration("").LoadAll();

                var types = CoreUtils.TypeList(AppDomain.CurrentDomain.GetAssemblies(), myType =>
                        myType.IsClass && !myType.IsAbstract && !myType.IsGenericType &&
                        myType.GetInterfaces().Contains(typeof(IStore)))
                    .ToArray();

                foreach (var configuration in configurations.Where(x => x.Value.Type == ServerType.Database))
                {
                    var serverProperties = configuration.Value.DeserializeServerProperties();
                    if (serverProperties is not DatabaseServerProperties properties) continue;

                    var container = new SQLiteProviderFactory(properties.FileName);
                    var versionStart = DbFactory.GetDatabaseVersion(container);
                    if (versionStart.MajorVersion >= targetMajorVersion) continue;
                    progress.Report($"Backing up database '{properties.Name}'");
                    // An existing file is first copied beside itself, named from its start
                    // version. If that name is taken, _0, _1 and so on are tried in turn, so
                    // earlier backups are never overwritten.
                    if (File.Exists(properties.FileName))
                    {
                        string directory = Path.GetDirectoryName(properties.FileName) ?? "";
                        string filename = Path.GetFileNameWithoutExtension(properties.FileName);
                        var fileBackup = Path.Combine(directory, $"{filename}_{versionStart}_backup.dbs");
                        int index = 0;
                        while (File.Exists(fileBackup))
                        {
                            fileBackup = Path.Combine(directory, $"{filename}_{versionStart}_backup_{index}.dbs");
                            index++;
                        }
                        File.Copy(properties.FileName, fileBackup);
                        
                    }

                    progress.Report($"Updating database '{properties.Name}' from version {versionStart}");
                    DbFactory.Stores = types;

                    DbFactory.DefaultStore = typeof(BaseStore<>);

                    // Each database gets its own log file logger, located from the configuration
                    // key, for the length of its update.
                    var logger = new LogFileLogger(Engine<DatabaseServerProperties>.GetPath(configuration.Key), true);
                    MainLogger.AddLogger(logger);

                    container = new SQLiteProviderFactory(properties.FileName);

                    container.Types = DbFactory.Entities.Where(x => x is { IsClass: true, IsGenericType: false } && x.IsSubclassOf(typeof(Entity))).ToArray();
            
                    DbFactory.ProviderFactory = container;

                    DbFactory.Start();

                    container.InitializeNulls();

                    var dbSettings = DbFactory.GetVersionSettings(container);

                    dbSettings.Version = new VersionNumber(9, 0).ToString();

			        var global = container.NewProvider(Logger.Main).Query<GlobalSettings>(
                        Filter<GlobalSettings>.Where(x => x.Section).IsEqualTo("DatabaseVersion")).Rows.FirstOrDefault()?.ToObject<GlobalSettings>();

                    if (global is null)
                    {
                        global = new GlobalSettings { Section = "DatabaseVersion", Key = "" };
                    }
                    
                    global.OriginalValueList["Contents"] = global.Contents;
                    global.Contents = Serialization.Serialize(dbSettings, false);
                    container.NewProvider(Logger.Main).Save(global);
                    MainLogger.RemoveLogger(logger);
                }
            });
            return true;
        }
        catch (Exception ex)
        {
            MessageWindow.ShowError($"An error occurred while updating database files.", ex);
            return false;
        }
    }
}
