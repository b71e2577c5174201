using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;

using Selnoto.Classes;

using ObmeLor.Clients;
using ObmeLor.Configuration;
using ObmeLor.Core;
using ObmeLor.Integration.Logikal;
using ObmeLor.Wpf;

using PRSClasses;

using PrivaTor.Integrations;
using PrivaTor.Integrations.V6;

namespace PrivaTor;

public partial class V6ComClient : IV6Client, IDisposable
{
    bool _disposed;
    public V6Settings Settings { get; }
    public bool IsConnected { get; private set; }
    
    public V6ComClient()
    {
        // annoying code to make sure that the V6 settings are available in the system
        // otherwise users have to load the whole settings page just to "initialise" it
        Client.Save(new V6Usage(), "");
        Settings = new GlobalConfiguration<V6Settings>().Load();
    }

    public bool CheckConnection()
    {
        if (IsV6Running() == false)
        {
            MessageWindow.ShowMessage("V6 (CRE8) is not currently open.\n\n" +
                         "Please open V6 and try again.", "V6 Not Running");
            IsConnected = false;
            return false;
        }
        // IsConnected reflects only the last check; it is not updated if V6 closes later.
        IsConnected = true;
        return true;
    }

    /// <summary>
    /// Checks if V6 is currently running by attempting to create a COM object.
    /// </summary>
    /// <returns>True if V6 is running and accessible</returns>
    public static bool IsV6Running()
    {
        try
        {
            var query = V6ComObjectFactory.MakeQuery();
            // If we can create the COM object, V6 is running or can be activated
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(query.Instance); } catch { }
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string? GetV6InstallDirectory()
    {
        // V6 main process is CRE8.exe; QReports live alongside it in QReports\
        string[] prefixes = { "CRE8", "V6" };
        foreach (var prefix in prefixes)
        {
            // Each prefix is scanned in order, so a running CRE8 process wins over a V6 one; the
            // first process whose main module path can be read decides the directory.
            var procs = Process.GetProcesses()
                .Where(p => p.ProcessName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            foreach (var proc in procs)
            {
                try
                {
                    var path = proc.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(path))
                        return Path.GetDirectoryName(path);
                }
                catch { }
            }
        }

        return null;
    }

    /// <summary>
    /// Resolves a report setting value to a usable file path. If the value is already an absolute path to an
    /// existing file it is returned as-is; otherwise it is treated as a filename relative to V6\QReports\.
    /// Returns null if the file cannot be found.
    /// </summary>
    private string? ResolveReportPath(string? reportSetting)
    {
        // File.Exists returns false for null or empty input rather than throwing, so a missing
        // setting falls through to the QReports lookup.
        if (File.Exists(reportSetting))
            return reportSetting;

        var v6Dir = GetV6InstallDirectory();
        if (string.IsNullOrWhiteSpace(v6Dir) || string.IsNullOrEmpty(reportSetting))
            return null;

        // If V6 is not running, GetV6InstallDirectory returns null and this method returns null,
        // so report resolution depends on the process being open.
        var combined = Path.Combine(v6Dir, "QReports", reportSetting!);
        return File.Exists(combined) ? combined : null;
    }

    private int ExtractQuoteNumber(string jobnumber, string reference)
    {
        if (Settings.UseV6QuoteNumber)
        {
            if (string.IsNullOrWhiteSpace(Settings.ProjectPrefix))
                return int.TryParse(jobnumber, out var number) ? number : 0;
            // Only match jobs in this specific Company
            if (jobnumber?.StartsWith(Settings.ProjectPrefix) != true)
                return 0;

            // The prefix has already been checked as a start of jobnumber, so slicing past its
            // length leaves only the numeric part, e.g. prefix "AB" and job "AB1234" give 1234; a
            // non-numeric remainder yields 0.
            return int.TryParse(jobnumber![Settings.ProjectPrefix.Length..], out var num) ? num : 0;
        }

        // When V6 quote numbers are not used, the number comes from the reference instead, and a
        // reference that fails to parse yields 0.
        return V6Project.ParseReference(reference!, out var quoteNumber) ? quoteNumber : 0;
    }
    
    // -----------------------------------------------------------------------
    // COM HELPERS
    // -----------------------------------------------------------------------
    /// <summary>
    /// Opens a COM query, executes the provided SQL, opens the result set, and applies the provided mapper function to the first record row.
    /// If multiple rows are returned, only the first is used.
    /// </summary>
    private static T? QueryFirst<T>(string sql, Func<object, T> mapper) where T : class
    {
        var query = V6ComObjectFactory.MakeQuery();
        
        try
        {
            query.Instance.SQL = sql;
            query.Instance.Open();
            // Only the first row is mapped; an empty result set gives null rather than an
            // exception.
            return query.Instance.Eof ? null : mapper(query.Instance);
        }
        catch (COMException ex)
        {
            Logger.Send(LogType.Error, "", $"V6ComClient COM error (HRESULT={ex.HResult:X8}): {ex.Message}");
            return null;
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"V6ComClient: {ex.Message}\n{ex.StackTrace}");
            return null;
        }
        finally
        {
            // Close is attempted even after a failed Open and its own failure is swallowed, so the
            // release below always runs.
            try { query.Instance.Close(); } catch { }
            SafeRelease(query);
        }
    }
    
    /// <summary>
    /// Opens a COM query, executes the provided SQL, opens the result set, and applies the provided mapper function to each record row.
    /// Returns a list of the mapped results.
    /// </summary>
    private static List<T> Query<T>(string sql, Func<object, T> mapper)
    {
        var results = new List<T>();
        
        var query = V6ComObjectFactory.MakeQuery();
        
        try
        {
            query.Instance.SQL = sql;
            query.Instance.Open();
            // The cursor must be advanced with Next after each row or the loop never reaches Eof.
            while (!query.Instance.Eof)
            {
                results.Add(mapper(query.Instance));
                query.Instance.Next();
            }
        }
        catch (COMException ex)
        {
            Logger.Send(LogType.Error, "", $"V6ComClient COM error (HRESULT={ex.HResult:X8}): {ex.Message}");
        }
        catch (Exception ex)
        {
            Logger.Send(LogType.Error, "", $"V6ComClient: {ex.Message}\n{ex.StackTrace}");
        }
        finally
        {
            try { query.Instance.Close(); } catch { }
            SafeRelease(query);
        }

        // On any error the rows mapped before the failure are still returned, so callers can
        // receive a partial list as well as an empty one.
        return results;
    }
    
    // -------------------------------------------------------------------------
    // V6 QUERIES
    // -------------------------------------------------------------------------
    
    /// <summary>
    /// Fetches a single quote/job by job number + reference (used for idempotency checks when re-exporting).
    /// </summary>
    public V6Project? GetProject(string? jobnumber, string reference)
    {
        var quoteNumber = ExtractQuoteNumber(jobnumber!, reference!);

        // A zero from ExtractQuoteNumber means the job belongs to another prefix or could not be
        // parsed, so no query is sent.
        if (quoteNumber <= 0)
            return null;

        var sql = V6QueryHelper.CheckQuoteQuery(V6Project.SQL, V6Project.SQL, quoteNumber, "");
        var result = QueryFirst(sql, FieldsToProject);

        if (result is null)
            Logger.Send(LogType.Error, "", $"V6ComClient.GetProject: No project found for quote_num={quoteNumber}");
        else
            Logger.Send(LogType.Info, "", $"V6ComClient.GetProject: Found quote_num={quoteNumber} (quote_id={result.ID})");

        return result;
    }

    // -----------------------------------------------------------------------
    // V6 LISTING QUERIES
    // -----------------------------------------------------------------------

    public IEnumerable<V6Project> GetProjects()
    {
        return Query(V6Project.SQL, FieldsToProject);
    }
}
