/*
 * Provides helpers for remote support and application updates. OpenSupportSession makes sure a
 * support executable is in the application folder, offers a download if it isn't, and then
 * launches it. The remaining methods supply the update location, version, release notes and
 * installer stream as delegates to the shared updater in CheckForUpdates and
 * DownloadAndRunInstaller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;

using PRSServer;

namespace PrivaTor
{
    public static class SupportUtils
    {
        public static void OpenSupportSession()
        {
            var path = Path.Combine(ObmeLor.Core.CoreUtils.GetPath(), "helpwire.exe");
            // If the executable is missing, the download window is shown modally. The path is then
            // checked again, so nothing is launched when the download was skipped or failed.
            if (!System.IO.File.Exists(path))
            {
                var window = new DownloadSupportAppWindow();
                window.ShowDialog();
            }
            if (System.IO.File.Exists(path))
            {
                var startInfo = new ProcessStartInfo(path);
                startInfo.Verb = "open";
                startInfo.UseShellExecute = true;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                try
                {
                    // UseShellExecute lets the shell start the executable with its "open" verb.
                    Process.Start(startInfo);
                }
                catch (Exception e)
                {
                    ObmeLor.Core.Logger.Send(ObmeLor.Core.LogType.Error, "", $"{e.Message}\n{e.StackTrace}");
                    ObmeLor.Wpf.MessageWindow.ShowError("Unable to launch Support App", e);

                    try
                    {
                        // A file that fails to launch is deleted, so the next call offers a fresh
                        // download instead of retrying it.
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                    }
                    catch (Exception e2)
                    {
                        ObmeLor.Core.Logger.Send(ObmeLor.Core.LogType.Error, "", $"{e2.Message}\n{e2.StackTrace}");
                    }
                }
            }
        }
        
        public static string GetUpdateLocation()
        {
            // Only remote databases served through the REST client resolve to a web address. Other
            // remote clients get "". Local and legacy setups use an "update" folder under the
            // server's common application data.
            if (PrivaTor.App.DatabaseSettings.DatabaseType == DatabaseType.Remote)
            {
                if (ClientFactory.ClientType == typeof(RestClient<>))
                {
                    var client = "";
                    string endPointAddress = ClientFactory.Parameters?.FirstOrDefault()?.ToString() ?? "";

                    string uri = endPointAddress.Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";
                    if (!string.IsNullOrWhiteSpace(uri))
                    {
                        try
                        {
                            // An HTTPS GET to "operations" probes whether the server speaks HTTPS.
                            // Wait() rethrows any failure, and then the address falls back to
                            // plain HTTP.
                            new System.Net.Http.HttpClient() { BaseAddress = new Uri("https://" + uri) }.GetAsync("operations").Wait();
                            client = "https://" + uri;
                        }
                        catch (Exception e)
                        {
                            client = "http://" + uri;
                        }
                    }

                    return client;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return System.IO.Path.Combine(CoreUtils.GetCommonAppData("PRSServer"), "update");
            }
        }

        public static string GetLatestVersion(string location)
        {
            return ObmeLor.Clients.Client.Version();
        }

        public static string GetReleaseNotes(string location)
        {
            return ObmeLor.Clients.Client.ReleaseNotes();
        }

        public static bool GetInstaller(string location, System.IO.Stream destination)
        {
            // The installer stream is disposed after it is copied. A null stream means no
            // installer is available and gives false.
            using (var source = ObmeLor.Clients.Client.InstallerStream())
            {
                if (source == null)
                    return false;
                // The copy uses a 1 MiB buffer.
                source.CopyTo(destination, 1048576);
                return true;
            }
        }
        public static bool CheckForUpdates()
        {
            // The shared updater calls back into the methods above and uses the installer file
            // name given here.
            return PRS.Shared.Update.CheckForUpdates(
                GetUpdateLocation,
                GetLatestVersion,
                GetReleaseNotes,
                GetInstaller,
                null,
                App.AutoUpdateSettings.Elevated,
                "PrivaTorSetup.exe");
        }
        public static bool DownloadAndRunInstaller()
        {
            bool? result = null;

            ObmeLor.WPF.Progress.ShowModal("Retrieving Update", (progress) =>
                result = PRS.Shared.Update.DownloadAndRunInstaller(
                    GetInstaller, null,
                    App.AutoUpdateSettings.Elevated,
                    GetUpdateLocation(),
                    "PrivaTorSetup.exe", progress)
            );
            // If the progress callback never assigns result, the call still counts as successful.
            // Only an explicit false gives false.
            return result == null || (bool)result;
        }
    }
}
