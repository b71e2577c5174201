/*
 * Lets the user pick a SQLite database path and a set of .sql log files, then replays each
 * statement from those files into that database. The two dialog commands fill SqLiteFile and
 * LogFiles, which Go reads. Go reports its position through Progress and collects failed
 * statements in Log, skipping each one so the replay goes on. At the end the failures are appended
 * to log.txt.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace DbReload;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string _sqLiteFile = "";
    [ObservableProperty] private string[] _logFiles = Array.Empty<string>();
    [ObservableProperty] private string _progress = "";
    /// <summary>
    /// Cleared at the start of each Go run, so log.txt receives only that run's failures.
    /// </summary>
    [ObservableProperty] private List<string> _log = new List<string>();

    [RelayCommand]
    private void CreateSQLiteFile()
    {
        OpenFileDialog dialog = new()
        {
            Filter = "SQLite Files (*.db,*.dbs)|*.db;*.dbs",
            CheckFileExists = false // Ensures we can create a new file if it doesn’t exist
        };

        if (dialog.ShowDialog() == true)
        {
            SqLiteFile = dialog.FileName;
        }
    }

    [RelayCommand]
    private void SelectLogFiles()
    {
        OpenFileDialog dialog = new()
        {
            Filter = "SQL Log Files (*.sql)|*.sql",
            Multiselect = true
        };

        if (dialog.ShowDialog() == true)
        {
            LogFiles = dialog.FileNames;
        }
    }

    [RelayCommand]
    private async Task Go()
    {
        Progress = "Opening Database File";
        Log.Clear();

        SQLiteConnectionStringBuilder sb = new SQLiteConnectionStringBuilder();
        sb.DataSource = SqLiteFile;
        sb.Version = 3;
        sb.DateTimeFormat = SQLiteDateFormats.Ticks;
        // With the journal off, the replay keeps no rollback journal.
        sb.JournalMode = SQLiteJournalModeEnum.Off;

        string connString = sb.ToString();

        using var connection = new SQLiteConnection(connString);
        // Waits up to 120000 ms for a lock held elsewhere before a statement fails as busy.
        connection.BusyTimeout = Convert.ToInt32(TimeSpan.FromMinutes(2).TotalMilliseconds);
        connection.Update += _connection_Update;
        connection.Trace += _connection_Trace;
        connection.Open();

        // One command is reused, and only CommandText changes for each statement.
        using var command = new SQLiteCommand(connection);

        // Files are sorted by full path, ordinally, so a day's journal replays before its _001, _002 sessions.
        foreach (var logfile in LogFiles.OrderBy(x => x, StringComparer.Ordinal))
        {
            Progress = "Opening " + Path.GetFileName(logfile);
            string logContents = await File.ReadAllTextAsync(logfile).ConfigureAwait(false);

            // Split sql statements
            var statements = SqlTokenizer.SplitStatements(logContents, false);
            int statementCount = 0;

            foreach (var line in statements)
            {
                // The count shows statements finished before this one, so a five-statement file
                // shows 0/5 for its first statement and never 5/5.
                Progress = $"Processing {Path.GetFileName(logfile)} ({statementCount}/{statements.Count})";
                command.CommandText = line;

                try
                {
                    await command.ExecuteNonQueryAsync();
                }
                catch (Exception e)
                {
                    // Each entry names the file, the error message and the statement text.
                    Log.Add($"{Path.GetFileName(logfile)}: \"{e.Message}\" in \"{line}\"");
                    Console.WriteLine(e);
                }

                statementCount++;
            }
        }

        // If the entry assembly's location is null, the empty folder makes log.txt relative to the
        // current directory.
        await File.AppendAllLinesAsync(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location) ?? "", "log.txt"), [ "", $"Reload at {DateTime.Now:yyyy-MM-dd hh\\:mm\\:ss}", .. Log]);
        Progress = "Done";
    }

    private void _connection_Update(object sender, UpdateEventArgs e)
    {
    }

    private void _connection_Trace(object? sender, TraceEventArgs e)
    {
        // Writes each traced statement's text to the console.
        Console.WriteLine(e.Statement);
    }
}
