using System.Collections.Generic;

namespace ObmeLor.Wpf.Console;

/// <summary>
/// A log entry that holds a collection of nested log entries.
/// </summary>
public class CollapsibleLogEntry : LogEntry
{
    /// <summary>
    /// Collection onf log entries nested within the parent entry
    /// </summary>
    public List<LogEntry> Contents
    {
        // Not set by the constructor, so it is null until assigned.
        get;
        set;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CollapsibleLogEntry"/> class.
    /// </summary>
    public CollapsibleLogEntry()
    {
    }
}
