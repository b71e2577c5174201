/*
 * Holds a release's version string, date and notes as settable properties.
 */
using System;

namespace ObmeLor.Avalonia.Platform;

public class AppInfo
{
    public string Version { get; set; } = null!;
    public DateTime Date { get; set; }
    public string Notes { get; set; } = null!;
}
