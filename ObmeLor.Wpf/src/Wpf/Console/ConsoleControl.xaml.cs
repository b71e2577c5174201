/*
 * Shows log lines in a filterable list and parses the text log format into entries. Live lines
 * arrive through LoadLogEntry and go to the front of LogEntries. A loaded file is parsed into a
 * separate list that replaces the view's source until the close button puts LogEntries back and
 * raises OnCloseLog for the hosting window. The filter reads the important checkbox, the regex
 * checkbox and the search box on each refresh, so every handler that changes one of them refreshes
 * the view. The load and close buttons only raise events; the host opens the file and sets
 * LoadedLog.
 */
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObmeLor.Wpf.Console;

/// <summary>
/// Raises PropertyChanged asynchronously on the application dispatcher, so it may be called from
/// any thread; listeners see the change only after the UI thread runs the queued call.
/// </summary>
public class PropertyChangedBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected virtual void OnPropertyChanged(string propertyName)
    {
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }));
    }
}

public class LogEntry :PropertyChangedBase
{
    public string DateTime { get; set; }
    public string Type { get; set; }
    public string User { get; set; }
    public string Message { get; set; }
    public Guid Transaction { get; set; }
}

public partial class ConsoleControl : UserControl, INotifyPropertyChanged
{

    private CollectionViewSource _filtered;

    public CollectionViewSource Filtered
    {
        get => _filtered;
        set
        {
            _filtered = value;
            OnPropertyChanged();
        }
    }
    
    public readonly ObservableCollection<LogEntry> LogEntries;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Unlike PropertyChangedBase, this raises the event synchronously on the caller's thread.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public event Action? OnLoadLog;
    public event Action? OnCloseLog;
    
    /// <summary>
    /// Bounds each search regex match so a costly pattern cannot stall the filter; a match that
    /// times out rejects the entry.
    /// </summary>
    private readonly TimeSpan regexTimeOut = TimeSpan.FromMilliseconds(100.0);
    
    /// <summary>
    /// Null when regex mode is off, the pattern is invalid or the search text was cleared in regex
    /// mode; the filter then falls back to plain substring search.
    /// </summary>
    private Regex? searchRegex = null;

    public bool _allowLoadLogButton = true;
    
    public bool AllowLoadLogButton
    {
        get => _allowLoadLogButton;
        set
        {
            _allowLoadLogButton = value;
            OnPropertyChanged();
            // Both button visibility properties derive from this value, so their bindings are
            // notified as well.
            OnPropertyChanged(nameof(ShowLoadLogButton));
            OnPropertyChanged(nameof(ShowCloseLogButton));
        }
    }

    private bool _loadedLog = false;

    public bool LoadedLog
    {
        get => _loadedLog;
        set
        {
            _loadedLog = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowLoadLogButton));
            OnPropertyChanged(nameof(ShowCloseLogButton));
        }
    }
    
    public bool ShowLoadLogButton => !LoadedLog && AllowLoadLogButton;
    public bool ShowCloseLogButton => LoadedLog && AllowLoadLogButton;
    
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.Register(nameof(Enabled), typeof(bool), typeof(ConsoleControl));

    public bool Enabled
    {
        get => (bool)GetValue(EnabledProperty);
        set => SetValue(EnabledProperty, value);
    }
    
    public ConsoleControl()
    {
        InitializeComponent();
        Filtered = new CollectionViewSource();
        LogEntries = new ObservableCollection<LogEntry>();
        Filtered.Source = LogEntries;

        // Runs for each item on every view refresh; the important check rejects an entry first,
        // whatever the search text is.
        Filtered.Filter += (sender, args) =>
        {
            var entry = (LogEntry)args.Item;
            if (ShowImportant.IsChecked == true && !IsImportant(entry))
            {
                args.Accepted = false;
                return;
            }
            // A checked regex box with an invalid pattern leaves searchRegex null and drops to the
            // substring branch below.
            if (UseRegEx.IsChecked == true && searchRegex is not null)
            {
                try
                {
                    args.Accepted = string.IsNullOrWhiteSpace(Search.Text) || 
                                    searchRegex.IsMatch(entry.DateTime) ||
                                    searchRegex.IsMatch(entry.Type) ||
                                    searchRegex.IsMatch(entry.User) ||
                                    searchRegex.IsMatch(entry.Message);
                }
                catch (RegexMatchTimeoutException)
                {
                    args.Accepted = false;
                }
            }
            else
            {
                // Contains is ordinal and case-sensitive, so a search for "error" does not match
                // an entry of type ERROR.
                args.Accepted = string.IsNullOrWhiteSpace(Search.Text) ||
                                entry.DateTime.Contains(Search.Text) ||
                                entry.Type.Contains(Search.Text) ||
                                entry.User.Contains(Search.Text) ||
                                entry.Message.Contains(Search.Text);
            }
        };
    }

    private static bool IsImportant(LogEntry entry) => entry.Type == "IMPTNT";

    /// <summary>
    /// Captures a time with milliseconds, an optional transaction GUID, a type token, then
    /// everything after one space; Singleline lets that last group run across newlines.
    /// </summary>
    [GeneratedRegex(@"(\d\d:\d\d:\d\d\.\d\d\d)\s*([0-9a-zA-Z]{8}(?:\-[0-9a-zA-Z]{4}){3}\-[0-9a-zA-Z]{12})?\s*(\S+) (.+)", RegexOptions.Singleline)]
    internal static partial Regex LogEntryParseRegex();

    public static LogEntry? ParseLogMessage(string logLine)
    {
        var match = LogEntryParseRegex().Match(logLine);
        if (match.Success)
        {
            var date = match.Groups[1].Value;
            // A line without a GUID leaves the group empty, so the transaction becomes Guid.Empty.
            if (!Guid.TryParse(match.Groups[2].Value, out var trans))
                trans = Guid.Empty;
            var type = match.Groups[3].Value;
            var message = match.Groups[4].Value;
            
            // The first 12 characters of the remainder are the user and character 12 is skipped. A
            // 20-character remainder gives User = chars 0-11 and Message = chars 13-19; exactly 12
            // characters gives that User and an empty Message; fewer than 12 leaves both empty.
            var strippedUser = message.Length >= 12 ? message[..12] : "";
            var strippedMessage = message.Length < 13 ? "" : message[13..];
            
            return new LogEntry
            {
                DateTime = date, 
                Type = type,
                User = strippedUser,
                Message = strippedMessage,
                Transaction = trans
            };
        }
        return null;
    }
    
    /// <summary>
    /// Parses a whole file into a new list and makes it the view's source, leaving LogEntries
    /// untouched so live lines keep collecting there. Only ERROR, INFO and IMPTNT entries are kept:
    /// parsed lines of other types are dropped without being counted, while non-blank lines that do
    /// not parse are counted as skipped.
    /// </summary>
    public void LoadLogEntries(IEnumerable<string> lines)
    {
        var entries = new List<LogEntry>();
        var skippedItems = 0;
        
        foreach (var line in lines)
        {
            var entry = ParseLogMessage(line ?? "");
            if (entry is not null)
            {
                switch (entry.Type)
                {
                    case "ERROR":
                    case "INFO":
                    case "IMPTNT":
                        entries.Add(entry);
                        break;
                }
            }
            else if (!string.IsNullOrWhiteSpace(line))
                skippedItems += 1;
        }

        // When no entry was kept the file is reported as invalid; otherwise the number of skipped
        // lines is reported.
        if (skippedItems > 0)
        {
            if (entries.Count == 0)
                SetErrorMessage("File does not contain valid log information!");
            else
                SetErrorMessage($"Skipped {skippedItems} lines that did not contain valid log information");
        }
        
        Filtered.Source = entries;
    }

    /// <summary>
    /// Inserts one live line at index 0, so the newest entry is shown first; a line arriving while
    /// a file is loaded goes into LogEntries and appears only after the file is closed.
    /// </summary>
    public void LoadLogEntry(string line)
    {
        var entry = ParseLogMessage(line);
        if (entry is not null)
        {
            switch (entry.Type)
            {
                case "INFO":
                case "ERROR":
                case "IMPTNT":
                    LogEntries.Insert(0, entry);
                    break;
            }
        }
    }
    
    /// <summary>
    /// In regex mode the pattern is compiled only on Enter; an invalid pattern leaves searchRegex
    /// null, so the filter uses substring search. The yellow background marks the text as applied.
    /// </summary>
    private void Search_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && UseRegEx.IsChecked == true)
        {
            try
            {
                searchRegex = new Regex(Search.Text, RegexOptions.Compiled, regexTimeOut);
            }
            catch (ArgumentException _)
            {
                searchRegex = null;
            }
            Filtered.View.Refresh();
            SetSearchStyleNormal();   
        }
    }

    private void SetSearchStyleChanged()
    {
        Search.Background = Brushes.White;
    }

    private void SetSearchStyleNormal()
    {
        Search.Background = Brushes.LightYellow;
    }
    
    /// <summary>
    /// Substring mode refilters on every keystroke. In regex mode, non-empty text only turns the
    /// box white to show it is pending until Enter, while clearing the text applies at once.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (UseRegEx.IsChecked != true) // Just run it directly!
        {
            Filtered.View.Refresh();
            return;
        }
        
        if (string.IsNullOrWhiteSpace(Search.Text))
        {
            searchRegex = null;
            Filtered.View.Refresh();
            SetSearchStyleNormal();
            return;
        }
        SetSearchStyleChanged();
    }

    /// <summary>
    /// Compiles the text already in the box, so switching modes applies the current search
    /// immediately.
    /// </summary>
    private void UseRegEx_Checked(object sender, RoutedEventArgs e)
    {
        try
        {
            searchRegex = new Regex(Search.Text, RegexOptions.Compiled, regexTimeOut);
        }
        catch (ArgumentException _)
        {
            searchRegex = null;
        }
        Filtered.View.Refresh();
    }

    private void UseRegEx_Unchecked(object sender, RoutedEventArgs e)
    {
        searchRegex = null;
        Filtered.View.Refresh();
        SetSearchStyleNormal();
    }

    /// <summary>
    /// Blank text hides the label; any other text shows it.
    /// </summary>
    public void SetErrorMessage(string error)
    {
        if (string.IsNullOrWhiteSpace(error))
        {
            Error.Content = "";
            Error.Visibility = Visibility.Collapsed;
            return;
        }
        Error.Content = error;
        Error.Visibility = Visibility.Visible;
    }
    
    /// <summary>
    /// Restores the live collection as the source before the host resets its title and LoadedLog.
    /// </summary>
    private void CloseLog_Click(object sender, RoutedEventArgs e)
    {
        Filtered.Source = LogEntries;
        OnCloseLog?.Invoke();
    }

    private void ShowImportant_Checked(object sender, RoutedEventArgs e)
    {
        Filtered.View.Refresh();
    }

    private void ShowImportant_Unchecked(object sender, RoutedEventArgs e)
    {
        Filtered.View.Refresh();
    }
    
    private void LoadLog_Click(object sender, RoutedEventArgs e)
    {
        OnLoadLog?.Invoke();
    }
}
