/*
 * Checks for, downloads and runs application updates. CheckForUpdates drives the flow: it reads
 * the current version, gets the update location, latest version and release notes from
 * caller-supplied delegates, trims the notes to the versions between current and latest, and shows
 * them in a dialog. If the user accepts and an installer delegate is given, it records the target
 * version in a marker file, downloads the installer under the app path, and launches a batch
 * script that runs it silently and then restarts the entry executable. GetRemoteFile and
 * DownloadRemoteFile are HTTP helpers with the shapes these delegates take.
 */
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Database;
using ObmeLor.WPF;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace PRS.Shared;

public static class Update
{
    //================================================================================
    // For User Environment
    //================================================================================
    /// <summary>
    /// Generic Download for source.
    /// </summary>
    public static RestResponse GetRemoteFile(string location)
    {
        // The same escaped location selects the client and serves as the request resource; the
        // status is not checked here, so callers must inspect the returned response.
        var lclient = StaticRestClients.GetClient(Uri.EscapeUriString(location));
        var request = new RestRequest(Uri.EscapeUriString(location), Method.Get);
        var response = lclient.Execute(request);
        return response;
    }

    /// <summary>
    /// Per-request timeout used by DownloadRemoteFile, so an installer download must finish within
    /// ten minutes.
    /// </summary>
    private static readonly TimeSpan InstallerDownloadTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Download a file a chunk at a time, avoiding the RestSharp request timeout
    /// (see https://github.com/restsharp/RestSharp/issues/1600)
    /// </summary>
    /// <param name="location">URL of the file</param>
    /// <param name="destination">Stream to copy the file into</param>
    /// <returns>true if the download completed, false on timeout or HTTP failure</returns>
    public static bool DownloadRemoteFile(string location, Stream destination)
    {
        var lclient = StaticRestClients.GetClient(Uri.EscapeUriString(location));
        var request = new RestRequest(Uri.EscapeUriString(location), Method.Get)
        {
            Timeout = InstallerDownloadTimeout,
        };

        // Captured by the writer callback; it stays false on a non-success status or if copying
        // throws partway.
        bool success = false;

        // The writer gets the raw HTTP response, so the body streams straight into destination
        // through a 1 MB (1048576-byte) buffer instead of being held in memory; the returned
        // RestResponse is an empty placeholder and Execute's result is not used.
        request.AdvancedResponseWriter = (response, _) =>
        {
            if (response.IsSuccessStatusCode)
            {
                using var responseStream = response.Content.ReadAsStream();
                responseStream.CopyTo(destination, 1048576);
                success = true;
            }

            return new RestResponse(request);
        };

        lclient.Execute(request);

        return success;
    }

    /// <summary>
    /// Keeps the lines of sections whose header version is above currentVersion and at or below
    /// latestVersion, relying on sections listed newest first. Example, current 7.10, latest 7.12,
    /// headers 7.13, 7.12, 7.11, 7.10: 7.13 lines are skipped, 7.12 and 7.11 lines kept, and the
    /// scan stops at 7.10.
    /// </summary>
    private static string ParseReleaseNotes(string releaseNotes, VersionNumber latestVersion, VersionNumber currentVersion)
    {
        var display = new List<string>();
        var isCorrectSection = false;

        // With CRLF text each line keeps a trailing '\r'; a lone '\r' counts as whitespace and is
        // skipped, and kept lines retain it.
        List<string> lines = releaseNotes.Split('\n').ToList();

        var latestVersionString = $"Changes in {latestVersion}";

        var currentVersionString = $"Changes in {currentVersion}";

        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.StartsWith("="))
            {
                continue;
            }

            if (line.StartsWith("Changes in ", StringComparison.OrdinalIgnoreCase))
            {
                // A header whose remainder does not parse as a version is skipped and leaves the
                // collecting state unchanged.
                if (!VersionNumber.TryParse(line.Replace("Changes in ", string.Empty, StringComparison.OrdinalIgnoreCase).Trim(), out var lineVersion))
                {
                    continue;
                }

                if (lineVersion <= latestVersion)
                {
                    isCorrectSection = true;
                }
                // Tested after the latest check so the current version's own section, and
                // everything older, is never shown.
                if (lineVersion <= currentVersion)
                {
                    isCorrectSection = false;
                    break;
                }
            }
            else if (isCorrectSection)
            {
                display.Add(line);
            }
        }

        // When nothing falls in range a generic line is used, so any version difference still
        // yields non-blank text and CheckForUpdates still offers the update.
        if (!display.Any())
        {
            display.Add("Various Internal Updates");
        }

        return string.Join('\n', display);
    }

    /// <summary>
    /// CheckForUpdates proceeds only on a true result, so closing or cancelling the dialog means no
    /// update; the cancel button appears only when allowCancel is set.
    /// </summary>
    private static bool? ShowReleaseNotes(string display, string latestVersion, string currentVersion, bool allowCancel = false)
    {
        return new NotesForm
        {
            Caption = $"Release {latestVersion} is available!",
            CancelEnabled = allowCancel,
            Text = $"The following changes and improvements have been made since your last update (v{currentVersion}). Please review and click [OK] to update your software.\n\n{display} "
        }.ShowDialog();
    }

    /// <summary>
    /// Two-line batch script: run the quoted installer with silent, close-and-restart flags, then
    /// start the entry assembly's location with its extension changed to .exe, so a .dll entry maps
    /// to its executable host.
    /// </summary>
    private static string GenerateInstallerScript(string installerFile)
    {
        var installCommands = new List<string>();
        installCommands.Add("\"" + installerFile + "\" /SILENT /SUPPRESSMSGBOXES /FORCECLOSEAPPLICATIONS /RESTARTAPPLICATIONS");
        installCommands.Add("\"" + Path.ChangeExtension(Assembly.GetEntryAssembly()!.Location, ".exe") + "\"");
        var install = string.Join('\n', installCommands);
        return install;
    }

    public static bool CheckForUpdates(
        Func<string> getUpdateLocation,
        Func<string, string> getLatestVersion,
        Func<string, string> getReleaseNotes,
        Func<string, Stream, bool> getInstaller,
        Action beforeUpdate,
        bool elevated, string tempName, bool allowCancel = false)
    {
        var display = "";
        var latestVersion = "";

        var currentVersion = CoreUtils.GetVersion();
        var location = getUpdateLocation();

        // Runs in a modal progress dialog and passes results out through the captured display and
        // latestVersion locals; a current version of "???" skips the check, leaving display empty.
        Progress.ShowModal("Checking for Updates", (progress) =>
        {
            if (!string.Equals(currentVersion, "???"))
            {
                try
                {
                    latestVersion = getLatestVersion(location);
                    Logger.Send(LogType.Information, "", $"Update Check: Current: {currentVersion} Latest: {latestVersion}");

                    if (!string.IsNullOrWhiteSpace(latestVersion))
                    {
                        var current = VersionNumber.Parse(currentVersion);
                        var latest = VersionNumber.Parse(latestVersion);

                        // Any difference counts as an update, including a latest version lower
                        // than current; malformed version text makes Parse throw into the catch
                        // below.
                        if (current != latest)
                        {
                            var releasenotes = getReleaseNotes(location);
                            display = ParseReleaseNotes(releasenotes, latest, current);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Any failure in the delegates or parsing is logged and treated as no update
                    // instead of propagating.
                    Logger.Send(LogType.Error, "", $"Update Check failed for location '{location}'; continuing at current version: {CoreUtils.FormatException(exception)}");
                    display = "";
                }
            }
        });

        if (CoreUtils.IsNullOrWhiteSpace(display))
        {
            return false;
        }

        // If a previous installation run for this version didn't complete, the app still reports the old
        // version and the same update keeps being found, so remind them and stop the endless loop.
        var attemptMarker = Path.Combine(CoreUtils.GetPath(), "update_attempt.txt");
        // The marker is read only when an installer would run, and is compared trimmed against the
        // version found now, so a marker naming another version is ignored and later overwritten.
        if (getInstaller != null && File.Exists(attemptMarker) && File.ReadAllText(attemptMarker).Trim() == latestVersion.Trim())
        {
            if (MessageBox.Show($"The last update to {latestVersion} did not complete.\n\nClick Yes to try again, or No to continue with your current version.\n\nIf this keeps happening, ask your administrator to run PrivaTorSetup.exe from the PRS Server (C:\\ProgramData\\PRSServer\\update).", "Update Failed", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return false;
            }
        }
        if (ShowReleaseNotes(display, latestVersion, currentVersion, allowCancel) != true)
        {
            return false;
        }

        // No installer (eg: Web), nothing more to do - just restart into the new version.
        if (getInstaller == null)
        {
            return true;
        }

        // Written before downloading so an installer that exits without updating leaves it behind;
        // it is deleted below only when download or launch reports failure.
        File.WriteAllText(attemptMarker, latestVersion);

        bool? bOK = null;
        Progress.ShowModal("Retrieving Update", (progress) =>
        {
            bOK = DownloadAndRunInstaller(getInstaller, beforeUpdate, elevated, location, tempName, progress);
        });

        // Only an explicit false counts as failure; if bOK was never assigned it stays null and
        // the method returns true.
        if (bOK.HasValue && !bOK.Value)
        {
            File.Delete(attemptMarker);
            MessageBox.Show("PRS was unable to install the update.\n\nPlease ask your administrator to install the latest version manually by running PrivaTorSetup.exe from the PRS Server (C:\\ProgramData\\PRSServer\\update).", "Update Failed");
            return false;
        }

        return true;
    }

    /// <summary>
    /// Creates or truncates CoreUtils.GetPath()/tempName; returns the path only when the delegate
    /// reports success and the file is non-empty, otherwise deletes it and returns null. Exceptions
    /// are logged, shown in a message box, and also return null.
    /// </summary>
    public static string? DownloadInstaller(Func<string, Stream, bool> downloadInstaller, string location, string tempName)
    {
        var path = Path.Combine(CoreUtils.GetPath(), tempName);
        try
        {
            bool success;
            // The stream is disposed before the length check so written data reaches disk and
            // FileInfo sees the final size.
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                success = downloadInstaller(location, stream);
            }

            if (success && new FileInfo(path).Length > 0)
            {
                return path;
            }

            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
            MessageBox.Show($"Error downloading installer!");
        }
        return null;
    }

    /// <summary>
    /// Writes install.bat beside the app, calls beforeUpdate, then starts the script through the
    /// shell. Returns true once Process.Start returns without throwing, whatever the script's exit
    /// code; beforeUpdate has already run even if launching then fails.
    /// </summary>
    public static bool RunInstaller(string fileName, Action beforeUpdate, bool elevated, IProgress<string> progress)
    {
        bool result = false;
        try
        {
            var tempBat = Path.Combine(CoreUtils.GetPath(), "install.bat");
            File.WriteAllText(tempBat, GenerateInstallerScript(fileName));

            beforeUpdate?.Invoke();
            progress.Report("Launching Installer");
            // UseShellExecute is needed for Verb to apply; "runas" asks Windows for elevation, and
            // declining that prompt throws, making the result false.
            var process = Process.Start(new ProcessStartInfo(tempBat)
            {
                Verb = elevated ? "runas" : "open",
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            result = true;
            // Process.Start can return null when no new process is started, hence the
            // null-conditional wait.
            process?.WaitForExit();
        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, "", CoreUtils.FormatException(e));
            MessageBox.Show($"Error during installation!");
        }

        return result;
    }

    /// <summary>
    /// for live Environment for the PRS Desktop
    /// </summary>
    public static bool DownloadAndRunInstaller(Func<string, Stream, bool> getInstaller, Action beforeUpdate, bool elevated, string location, string tempName, IProgress<string> progress)
    {
        var downloaded = DownloadInstaller(getInstaller, location, tempName);
        if (downloaded == null)
        {
            return false;
        }

        return RunInstaller(downloaded, beforeUpdate, elevated, progress);
    }


}
