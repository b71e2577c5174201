/*
 * Boots the desktop client: it moves an old per-user data folder into the current one, installs
 * logging and repeat-throttled exception logging, parses a profile option, and loads the saved
 * database connection profiles. When no profiles exist, it lets the user scan the local network,
 * import a connection file or configure one manually, and falls back to a guest profile. Profiles
 * are then normalised (legacy URL and Port folded into URLs, scheme prefixes stripped) and saved
 * back only if something changed. One profile is chosen by the option, by a picker when several
 * are active, or by default, and it is published through the static DatabaseSettings and Profile
 * before MainWindow starts. On exit, ShouldRestart relaunches the executable with the same
 * arguments.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Selnoto.Classes;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.WPF;
using ObmeLor.Wpf;
using Microsoft.Win32;
using Mono.Options;
using Syncfusion.Licensing;

#endregion

namespace PrivaTor;

/// <summary>
///     Interaction logic for App.xaml
/// </summary>
public partial class App
{
    /// <summary>
    /// Process-wide employee identity, starting as Guid.Empty; nothing in this class assigns it.
    /// </summary>
    public static Guid EmployeeID = Guid.Empty;

    public static string EmployeeCode = "";

    public static string EmployeeName = "";
    public static string EmployeeEmail = "";

    public static bool IsClosing { get; set; }

    /// <summary>
    /// Name of the connection profile in use: first set by the profile option, then by the profile
    /// chosen in OnStartup, and used as the key by SaveDatabaseSettings.
    /// </summary>
    public static string Profile { get; set; } = "";

    /// <summary>
    /// Read only in OnExit, where true makes the application launch a new copy of itself.
    /// </summary>
    public static bool ShouldRestart { get; set; }

    /// <summary>
    /// The option set is built here so that OnStartup can parse the arguments; the Syncfusion
    /// licence is registered before any window is shown.
    /// </summary>
    public App()
    {
        _commandLineParameters = new OptionSet
        {
            {
                "profile=",
                "",
                p => { Profile = p; }
            }
        };

        SyncfusionLicenseProvider.RegisterLicense(CoreUtils.SyncfusionLicense(SyncfusionVersion.v18));
    }

    /// <summary>
    /// Keeps offering the scan, import and manual choices until a choice ends the dialog; only a
    /// manual configuration that leaves no profiles brings the prompt back.
    /// </summary>
    private void AutoDiscover(Dictionary<string, DatabaseSettings> allsettings)
    {
        var result = true;
        while (result)
        {
            var configureManually = false;
            var win = new MessageWindow
            {
                Title = "Configure Database",
                Message = "No PRS Databases found!.\n\n" +
                          "The following options are available:\n" +
                          "- [Scan] Search the local network for PRS databases\n" +
                          "- [Import] bring in a pre-configured connection profile, or\n" +
                          "- [Configure Manually] enter the connection details manually\n\n" +
                          "What would you like to do?",
                Buttons =
                {
                    new MessageWindowButton("Scan", (_, args) =>
                    {
                        ScanForDatabases(args, allsettings);
                    }, MessageWindowButtonPosition.Left),
                    new MessageWindowButton("Import", (_, args) =>
                    {
                        ImportDatabase(args, allsettings);
                    }, MessageWindowButtonPosition.Left),
                    new MessageWindowButton("Configure Manually", (_, args) =>
                        {
                            configureManually = true;
                            args.Close = true;
                        },
                        MessageWindowButtonPosition.Right)
                }
            };
            win.ShowDialog();

            // Scan and Import close the dialog themselves after success, and the user may also
            // just close it; both paths stop here, and OnStartup then decides from the
            // dictionary's contents.
            if (!configureManually)
                break;

            ConfigureManually(allsettings);

            // An empty dictionary after a cancelled or empty manual configuration shows the dialog
            // again.
            result = !allsettings.Any();
        }
    }

    /// <summary>
    /// After the configuration dialog returns true, the caller's dictionary is refilled from every
    /// profile stored on disk, not from the dialog's fields.
    /// </summary>
    private void ConfigureManually(Dictionary<string, DatabaseSettings> allsettings)
    {
        var db = new DataBaseConfiguration();
        if (db.ShowDialog() != true)
            return;
        
        var configs = new LocalConfiguration<DatabaseSettings>("").LoadAll();
        // Cleared and refilled in place rather than replaced, so AutoDiscover and OnStartup see
        // the change through their existing reference.
        allsettings.Clear();
        foreach (var name in configs.Keys)
        {
            allsettings[name] = configs[name];
        }
    }

    /// <summary>
    /// The profile key is the file name without its extension, so Branch.prsconnection becomes key
    /// Branch and overwrites any profile of that name before all profiles are saved.
    /// </summary>
    private void ImportDatabase(MessageWindowButtonDelegateArgs args, Dictionary<string, DatabaseSettings> allsettings)
    {
        var dialog = new OpenFileDialog();
        dialog.Filter = @"PRS Connection Files (*.prsconnection)|*.prsconnection";
        
        if (dialog.ShowDialog() == true)
        {
            var filename  = Path.GetFileNameWithoutExtension(dialog.FileName);
            var content = File.ReadAllText(dialog.FileName);
            var settings = Serialization.Deserialize<DatabaseSettings>(content);
            // Only a profile that deserialises closes the choice dialog; a bad file shows a
            // message and leaves the dialog open for another try.
            if (settings != null)
            {
                allsettings[filename] = settings;
                var configuration = new LocalConfiguration<DatabaseSettings>("");
                configuration.SaveAll(allsettings);
                args.Close = true;
            }
            else
            {
                MessageBox.Show("Invalid Connection Profile!");
            }
        }
    }

    /// <summary>
    /// Broadcasts a UDP datagram to port 8888 and takes the first reply as the server's
    /// description; any failure, including a receive timeout after 20000 ms, ends in the catch and
    /// a not-found message.
    /// </summary>
    private void ScanForDatabases(MessageWindowButtonDelegateArgs args, Dictionary<string, DatabaseSettings> allsettings)
    {
        try
        {
            using var x = new WaitCursor();

            AutoDiscoverySettings response;
            using (var udpClient = new UdpClient())
            {
                udpClient.Client.SendTimeout = 10000;
                udpClient.Client.ReceiveTimeout = 20000;
                var msgb = Encoding.ASCII.GetBytes("");

                var all = new IPEndPoint(IPAddress.Any, 0);
                udpClient.EnableBroadcast = true;
                udpClient.Send(msgb, msgb.Length, new IPEndPoint(IPAddress.Broadcast, 8888));
                // Receive blocks until the first datagram arrives, so only the first server to
                // answer is used.
                var recb = udpClient.Receive(ref all);
                response = Serialization.Deserialize<AutoDiscoverySettings>(Encoding.ASCII.GetString(recb));
                udpClient.Close();
            }


            var settings = new DatabaseSettings
            {
                IsActive = true,
                Logo = response.Logo,
                Protocol = response.Protocol,
                DatabaseType = DatabaseType.Rest,
                URLs = response.URLs,
                LibraryLocation = response.LibraryLocation,
                GoogleAPIKey = response.GoogleAPIKey
            };

            // Stored under the name the server reports, replacing a same-named profile, and also
            // saved on its own.
            allsettings[response.Name] = settings;
            new LocalConfiguration<DatabaseSettings>(response.Name).Save(settings);

            // The reply also carries update settings; these replace the static AutoUpdateSettings
            // loaded earlier in OnStartup and are saved.
            AutoUpdateSettings = new AutoUpdateSettings
            {
                Channel = response.UpdateChannel,
                Type = response.UpdateType,
                Location = response.UpdateLocation,
                Elevated = response.UpdateAdmin
            };

            new LocalConfiguration<AutoUpdateSettings>("").Save(AutoUpdateSettings);
            MessageWindow.ShowMessage("Server found at " + string.Join(";", response.URLs), "Success",
                null);
            args.Close = true;
        }
        catch
        {
            MessageWindow.ShowMessage("No Server Found", "Not found", MessageWindow.WarningImage);
        }
    }
    

    /// <summary>
    /// One entry per distinct exception text; assigning Message also recomputes Hash, which is what
    /// LogUnhandledException compares.
    /// </summary>
    private class UnhandledException
    {
        private string _message;
        public string Message
        {
            get => _message;
            set
            {
                _message = value;
                Hash = GenerateExceptionHash(value);
            }
        }
        public DateTime OriginalTime { get; set; }
        public DateTime LastTime { get; set; }
        public DateTime LastPrinted { get; set; }
        public int Occurences { get; set; }

        public int Hash { get; private set; }
    }
    /// <summary>
    /// How long an entry may go without a repeat before ClearUnhandledExceptions forgets it.
    /// </summary>
    private static TimeSpan RepeatedExceptionThreshold = TimeSpan.FromSeconds(10);
    private static Queue<UnhandledException> PreviousUnhandledExceptions { get; set; } = new();
    
    private void SetupExceptionHandling()
    {
        // Catches exceptions from any thread; the dispatcher handler below marks UI-thread
        // exceptions handled so the application keeps running.
        AppDomain.CurrentDomain.UnhandledException +=
            (_, e) => LogUnhandledException((Exception)e.ExceptionObject, "AppDomain.CurrentDomain.UnhandledException");

        DispatcherUnhandledException += (_, e) =>
        {
            LogUnhandledException(e.Exception, "Application.Current.DispatcherUnhandledException");
            e.Handled = true;
        };
    }
    private static int GenerateExceptionHash(string message)
    {
        return message.GetHashCode();
    }
    /// <summary>
    /// Dequeues from the front while the front entry's last repeat is over 10 seconds old, and
    /// stops at the first recent one. Example: front entry last seen 15 s ago is removed, and the
    /// next, seen 2 s ago, stops the loop, along with any older ones queued behind it.
    /// </summary>
    private static void ClearUnhandledExceptions()
    {
        while (true)
        {
            if(!PreviousUnhandledExceptions.TryPeek(out var unhandledException) || DateTime.Now - unhandledException.LastTime <= RepeatedExceptionThreshold)
                    break;
            PreviousUnhandledExceptions.Dequeue();
        }
    }
    /// <summary>
    /// Logs an exception chain in full the first time its text is seen; later identical texts only
    /// bump a counter and log a one-line summary.
    /// </summary>
    private void LogUnhandledException(Exception exception, string source)
    {
        ClearUnhandledExceptions();
        
        var messageBuilder = new List<string>();

        Exception? sub = exception;

        while (sub != null)
        {
            messageBuilder.InsertRange(0, new [] {sub.Message, sub.StackTrace, "============================================"});
            sub = sub.InnerException;
        }
        
        var unhandled = new UnhandledException
        {
            Message = string.Join("\n", messageBuilder), OriginalTime = DateTime.Now,
            Occurences = 1
        };
        unhandled.LastTime = unhandled.OriginalTime;
        unhandled.LastPrinted = unhandled.OriginalTime;
        
        UnhandledException? existing = null;
        // Matching is by hash of the full text only, so the same exception type with a different
        // message counts as new.
        foreach (var e in PreviousUnhandledExceptions)
        {
            if (e.Hash == unhandled.Hash)
            {
                e.LastTime = unhandled.LastTime;
                e.Occurences++;
                existing = e;
                break;
            }
        }
        
        if (existing == null)
        {
            //This is a new exception, print all of it
            PreviousUnhandledExceptions.Enqueue(unhandled);
            MainLogger.Send(LogType.Error, "", string.Join("\n", messageBuilder));
        }
        else
        {
            //This is a recurrent exception, print it if it hasn't been printed for at least a second
            if ((DateTime.Now - existing.LastPrinted).TotalSeconds >= 1)
            {
                MainLogger.Send(LogType.Error, "", $"Recurrent Error occurred {existing.Occurences} times; See {existing.OriginalTime}");
                existing.LastPrinted = DateTime.Now;
            }
        }
    }

    /// <summary>
    /// A source directory paired with the directory its contents move into.
    /// </summary>
    private class Folders
    {
        public Folders(string source, string target)
        {
            Source = source;
            Target = target;
        }

        public string Source { get; }

        public string Target { get; }
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, moving each file unless the target
    /// already has one of that name, in which case the source copy is deleted and the target wins;
    /// the emptied source root is then deleted recursively.
    /// </summary>
    private void MoveDirectory(string[] source, string target)
    {
        var stack = new Stack<Folders>();
        stack.Push(new Folders(source[0], target));

        while (stack.Count > 0)
        {
            var folders = stack.Pop();
            Directory.CreateDirectory(folders.Target);
            foreach (var file in Directory.GetFiles(folders.Source, "*.*"))
            {
                var targetFile = Path.Combine(folders.Target, Path.GetFileName(file));
                if (!File.Exists(targetFile))
                    File.Move(file, targetFile);
                else
                    File.Delete(file);
            }

            foreach (var folder in Directory.GetDirectories(folders.Source))
            {
                stack.Push(new Folders(folder, Path.Combine(folders.Target, Path.GetFileName(folder))));
            }
        }

        Directory.Delete(source[0], true);
    }
    
    /// <summary>
    ///     Contains the Connection Settings - MUST be set before the application is run
    /// </summary>
    public static DatabaseSettings DatabaseSettings;

    /// <summary>
    ///     Contains the Auto-Update Settings - MUST be set before the auotupdate is run
    /// </summary>
    public static AutoUpdateSettings AutoUpdateSettings;
    private readonly OptionSet _commandLineParameters;

    public static void SaveDatabaseSettings()
    {
        // Writes the current connection settings under the active profile name.
        new LocalConfiguration<DatabaseSettings>(Profile).Save(App.DatabaseSettings);
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        
        Inflector.Inflector.SetDefaultCultureFunc = () => Thread.CurrentThread.CurrentUICulture;
        
        // Loaded first so that a network scan during startup can replace it.
        AutoUpdateSettings = new LocalConfiguration<AutoUpdateSettings>("").Load(true);        
        
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Selnoto.Desktop");
        
        // The old folder is moved before the file logger is created on CoreUtils.GetPath(), so old
        // and new files share one location.
        if (Directory.Exists(folder))
            MoveDirectory(new[] { folder }, CoreUtils.GetPath());

        // With the default shutdown mode, closing the startup dialogs before MainWindow exists
        // would end the application.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        
        SetupExceptionHandling();
        MainLogger.AddLogger(new LogFileLogger(CoreUtils.GetPath()));
        Logger.OnLog += MainLogger.Send;
        
        if (e.Args.Any())
        {
            DatabaseSettings = new DatabaseSettings();

            // Parse returns the arguments it did not recognise; they are reported with the valid
            // options, but startup continues.
            var unprocessed = _commandLineParameters.Parse(e.Args);
            if (unprocessed.Any())
            {
                var writer = new StringWriter();
                writer.WriteLine("Unknown Parameter(s) found:");
                foreach (var arg in unprocessed)
                    writer.WriteLine("    " + arg);
                writer.WriteLine();
                writer.WriteLine("The following parameters are valid:");

                _commandLineParameters.WriteOptionDescriptions(writer);

                MessageWindow.ShowMessage(writer.ToString(), "PRS Desktop Startup Options",
                    null);
            }
        }
        // Set by every change below, so the profile store is rewritten only when something was
        // fixed or added.
        bool hasUpdated = false;
        var allsettings = new LocalConfiguration<DatabaseSettings>("").LoadAll();
        if (!allsettings.Any())
        {
            AutoDiscover(allsettings);
        }
        if (!allsettings.Any())
        {
            // At this point, we've given the user the chance to discover new databases
            // If we still don't have any, we create a new "Guest" account in "Default" config

            var settings = new DatabaseSettings();
            {
                settings.UserID = "GUEST";
                settings.Password = "guest";
                settings.Autologin = false;
            };
            allsettings["Default"] = settings;
            hasUpdated = true;
        }

        // A profile stored under a blank key is renamed Default and marked active.
        if (allsettings.ContainsKey(""))
        {
            var setting = allsettings[""];
            allsettings.Remove("");
            setting.IsActive = true;
            allsettings["Default"] = setting;
            hasUpdated = true;
        }

        foreach (var key in allsettings.Keys)
        {
            var currSetting = allsettings[key];
            
            // Legacy URL and Port properties are read by reflection and folded into URLs: URL
            // server.local with Port 8000 becomes server.local:8000, and the old properties are
            // cleared.
            if (CoreUtils.GetPropertyValue(currSetting, "URL") is string url && !string.IsNullOrWhiteSpace(url))
            {
                var port = CoreUtils.GetPropertyValue(currSetting, "Port");
                hasUpdated = true;
                currSetting.URLs = new []{$"{url}:{port}"};
                CoreUtils.SetPropertyValue(currSetting, "URL", "");
                CoreUtils.SetPropertyValue(currSetting, "Port", 0);
            };

            if (currSetting.URLs != null)
            {
                var fixedURLs = new List<string>();
                foreach (var setting in currSetting.URLs)
                {
                    var bits = setting.Split(new[] { "://" }, StringSplitOptions.RemoveEmptyEntries);
                    if (bits.Length > 1)
                    {
                        hasUpdated = true;
                        fixedURLs.Add(bits.Last());
                    }
                    else
                        fixedURLs.Add(setting);
                }

                currSetting.URLs = fixedURLs.ToArray();
            }
        }

        if (hasUpdated)
        {
            new LocalConfiguration<DatabaseSettings>("").SaveAll(allsettings);
        }
        

        DatabaseSettings = null;

        // An unknown profile name shows an error, then falls through to the normal selection
        // below.
        if (!string.IsNullOrWhiteSpace(Profile))
        {
            if (allsettings.ContainsKey(Profile))
                DatabaseSettings = allsettings[Profile];
            else
            {
                MessageWindow.ShowMessage("Profile " + Profile + " does not exist!", "Error", null);
            }
        }

        if (DatabaseSettings == null)
        {
            // Several active profiles mean the user must pick one, and cancelling exits with code
            // 1. Otherwise the single active profile, or the first stored one, is used. The guest
            // fallback means the dictionary is never empty here.
            var active = allsettings.Keys.Where(x => allsettings[x].IsActive).ToArray();
            if (active.Length > 1)
            {
                var db = new SelectDatabase(allsettings);
                if (db.ShowDialog() == true)
                {
                    Profile = db.Database;
                    DatabaseSettings = allsettings[db.Database];
                }
                else
                {
                    Shutdown(1);
                    return;
                }
            }
            else
            {
                Profile = active.Any() ? active.First() : allsettings.Keys.First();
                DatabaseSettings = allsettings[Profile];
            }
        }

        CoreUtils.GoogleAPIKey = DatabaseSettings.GoogleAPIKey;

        // Set last, so MainWindow is created only after the connection settings have been chosen.
        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
    }

    /// <summary>
    /// Skips the first command-line element, the program path, so the relaunch gets only the user's
    /// arguments.
    /// </summary>
    private static IEnumerable<string> GetRestartArguments()
    {
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
            yield return argument;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        base.OnExit(e);
        // The new process starts from the assembly's path with its extension changed to .exe,
        // after the base exit handling has run.
        if(ShouldRestart)
            Process.Start(Path.ChangeExtension(ResourceAssembly.Location, ".exe"), GetRestartArguments());
    }
}
