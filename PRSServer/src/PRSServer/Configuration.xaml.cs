/*
 * Starts the server manager window and handles updates before the server list is shown. The
 * constructor sets the theme colour from the first database-type server configuration. Under a
 * modal progress dialog it then loads the auto-update settings and registers classes, logging and
 * scripting assemblies. Only after that does it build the window. It then checks for a normal
 * update and for a move to major version 9, closing the window if either one starts an installer.
 * The update helpers share _autoUpdateSettings, so every one of them relies on the constructor
 * having loaded it first.
 */
using Selnoto.Classes;
using Selnoto.Stores;

using ObmeLor.Client;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.Database.SQLite;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ObmeLor.WPF.Themes;
using ObmeLor.Wpf.Reports;

using Microsoft.Win32;

using PRS.Shared;

using PRSServices;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

using Point = System.Drawing.Point;

namespace PRSServer
{
    /// <summary>
    /// Interaction logic for Configuration.xaml
    /// </summary>
    public partial class Configuration : ThemableWindow
    {
        private AutoUpdateSettings? _autoUpdateSettings;

        public Configuration()
        {
            ObmeLor.WPF.Themes.ThemeManager.BaseColor = System.Windows.Media.Colors.CornflowerBlue;
            // Takes the first loaded configuration whose type is Database. If there is none,
            // config is null and the CornflowerBlue default set above stays in place.
            var config = PRSService.GetConfiguration("")
                .LoadAll()
                .FirstOrDefault(x => x.Value.Type == ServerType.Database)
                .Value;
            if (config != null)
            {
                if (config.DeserializeServerProperties() is DatabaseServerProperties properties)
                {
                    // A colour string that ColorConverter cannot parse throws, and the empty catch
                    // keeps the default colour instead of stopping startup.
                    try
                    {
                        ObmeLor.WPF.Themes.ThemeManager.BaseColor =
                            (System.Windows.Media.Color)
                            System.Windows.Media.ColorConverter.ConvertFromString(properties.ColorScheme);
                    }
                    catch
                    {
                    }
                }
            }

            DynamicGridUtils.SelectionBackground = ThemeManager.SelectionBackgroundBrush;
            DynamicGridUtils.SelectionForeground = ThemeManager.SelectionForegroundBrush;

            Progress.DisplayImage = ImageUtils.AsBitmapImage(Properties.Resources.appstore, 200, 200, true);
            // This work runs before InitializeComponent and the update checks, so
            // _autoUpdateSettings is loaded before any method dereferences it with '!'.
            Progress.ShowModal("Starting...", (progress) =>
            {
                _autoUpdateSettings = new LocalConfiguration<AutoUpdateSettings>("")
                    .Load(true);
                StoreUtils.RegisterClasses();
                CoreUtils.RegisterClasses();
                SelnotoUtils.RegisterClasses();
                PRS.Shared.PRSSharedUtils.RegisterClasses();
                ReportUtils.RegisterClasses();
                WPFUtils.RegisterClasses();
                ConfigurationUtils.RegisterClasses();
                CoreUtils.RegisterClasses(typeof(Configuration).Assembly);
                DatabaseUpdateScripts.RegisterScripts();
                Logger.OnLog += MainLogger.Send;
                MainLogger.AddLogger(new LogFileLogger(CoreUtils.GetPath(), false));
                Logger.Send(LogType.Information, "", $"Config Path: {CoreUtils.GetPath()}");
                ScriptDocument.DefaultAssemblies.AddRange([
                    System.Reflection.Assembly.Load("RoslynPad.Roslyn.Windows"),
                    System.Reflection.Assembly.Load("RoslynPad.Editor.Windows")
                ]);
                ScriptDocument.Initialize();
            });
            this.InitializeComponent();

            // A true result means an installer was launched, so the window closes and the server
            // list is never refreshed.
            if (CheckForUpdates())
            {
                this.Close();
                return;
            }

            if (CheckForMajorVersionUpdate(9))
            {
                this.Close();
                return;
            }
            
            DatabaseEngine.MoveUpdateFiles();
            this.Title = $"PRS Server Manager (v{ObmeLor.Core.CoreUtils.GetVersion()})";
            Logger.Send(LogType.Information, "", "Doing refresh");
            Servers.Refresh(true, true);
        }

        /// <summary>
        /// Returns true only when the user accepts, the installer downloads, the databases update
        /// and the installer run does not report failure. For targetMajorVersion 9 and the Stable
        /// channel, the version file is read from Location + "/v9/Stable/version.txt".
        /// </summary>
        private bool CheckForMajorVersionUpdate(int targetMajorVersion)
        {
            var location = _autoUpdateSettings!.Location + $"/v{targetMajorVersion}";
            // Check version & release notes
            var versionResponse = Update.GetRemoteFile(GetChannelLocation(location, true) + "/version.txt");

            // Only the status code is checked here. Any non-OK response is taken to mean no
            // release of that major version is on offer, and the version text is never read.
            if (versionResponse.StatusCode != System.Net.HttpStatusCode.OK)
            {
                return false;
            }
            
            var message = new TextBlock()
            {
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            };
            message.Inlines.Add($"PRS Version {targetMajorVersion} is available!");
            message.Inlines.Add(new LineBreak());
            message.Inlines.Add(new LineBreak());
            message.Inlines.Add(new Bold(new Run("Note: ")));
            message.Inlines.Add("This version contains some significant changes to the database structure; it is advised that you back up your data before proceeding.");
            
            // The OK button is labelled "Proceed", and any result other than Yes, including
            // closing the window, skips the update for now.
            if (MessageWindowBuilder.Display(MessageWindowBuilder
                    .Title(MessageWindow.New(), $"PRS Version {targetMajorVersion}")
                    .Content(message)
                    .AddOKButton("Proceed")
                    .AddCancelButton("Skip for now")
                ).Result != MessageWindowResult.Yes)
            {
                return false;
            }

            // The download helper gets the base location and appends the channel folder itself. A
            // failed result or a null installer name both end the update before any database is
            // touched.
            if (!Progress.ShowModal<Result<string, string>>("Retrieving Update",
                    (progress) => Result.Ok(Update.DownloadInstaller((d, destination) =>
                    {
                        return Update.DownloadRemoteFile(GetChannelLocation(d, true) + "/PRSSetup.exe", destination);
                    }, location, "PRSSetup.exe"))).GetOk(out var installerName) || installerName == null)
            {
                MessageWindow.ShowMessage($"Could not retrieve installer; cancelling update to version {targetMajorVersion}.", "Download failed.");
                return false;
            }
            // The servers' pre-update step runs before the database files are updated. If that
            // update fails, the method returns without launching the installer.
            Servers.BeforeUpdate();
            if (!Forms.Version9Update.UpdateDatabaseFiles.UpdateDatabases(targetMajorVersion)) return false;
            
            bool? bOK = null;
            Progress.ShowModal("Launching Update", (progress) => 
            {
                bOK = Update.RunInstaller(installerName, BeforeUpdate, true, progress);
            });
            // bOK stays null if the progress delegate never assigns it, and null is handled the
            // same as true.
            if (bOK is null or true)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// With allowAlpha, each of the three channels maps to its own folder. Without it, Alpha
        /// falls back to "/PreRelease". For example, location "L" on the Alpha channel gives
        /// "L/Alpha" with allowAlpha and "L/PreRelease" without it.
        /// </summary>
        private string GetChannelLocation(string location, bool allowAlpha = false)
        {
            if (allowAlpha)
            {
                return _autoUpdateSettings!.Channel switch
                {
                    AutoUpdateChannel.PreReleaseUpdates => location + "/PreRelease",
                    AutoUpdateChannel.AlphaUpdates => location + "/Alpha",
                    _ => location + "/Stable"
                };    
            }

            return _autoUpdateSettings!.Channel switch
            {
                AutoUpdateChannel.PreReleaseUpdates or AutoUpdateChannel.AlphaUpdates => location + "/PreRelease",
                _ => location + "/Stable"
            };
        }

        private string GetUpdateLocation()
        {
            return _autoUpdateSettings!.Location;
        }
        
        private string GetLatestVersion(string location)
        {
            var versionResponse = Update.GetRemoteFile(GetChannelLocation(location, true) + "/version.txt");
            return versionResponse.Content!;
        }

        private string GetReleaseNotes(string location)
        {
            // Unlike the version and installer paths, release notes are read from the location as
            // given, with no channel folder added.
            var notesResponse = Update.GetRemoteFile(location + "/Release Notes.txt");
            return notesResponse.Content!;
        }

        private bool GetInstaller(string location, Stream destination)
        {
            return Update.DownloadRemoteFile(GetChannelLocation(location, true) + "/PRSSetup.exe", destination);
        }

        private void BeforeUpdate()
        {
            Servers.BeforeUpdate();
        }

        private bool CheckForUpdates()
        {
            // Hands the location, version, notes, installer and pre-update callbacks to the shared
            // update check. Its boolean result decides whether the constructor closes the window.
            return Update.CheckForUpdates(GetUpdateLocation, GetLatestVersion, GetReleaseNotes, GetInstaller,
                BeforeUpdate, true, "PRSSetup.exe", true);
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }
    }
    
}
