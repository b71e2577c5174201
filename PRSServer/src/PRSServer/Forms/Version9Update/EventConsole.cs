/*
 * A console window that shows log output while it is open: on load it registers an event logger
 * with MainLogger, and on closing it removes that logger again.
 */
using System.Windows;
using ObmeLor.Core;
using ObmeLor.Logging;
using ObmeLor.Wpf.Console;

namespace PRSServer.Forms.Version9Update;

public class EventConsole : ObmeLor.Wpf.Console.Console
{
    private EventLogger logger;

    public EventConsole(string description) : base(description)
    {
    }

    protected override void OnLoaded()
    {
        base.OnLoaded();
        ConsoleControl.Enabled = true;
        logger = new EventLogger(OnLog);
        MainLogger.AddLogger(logger);
    }

    private void OnLog(string message)
    {
        // Messages may arrive from background threads, so each one is queued onto the window's
        // dispatcher before it reaches the control.
        this.Dispatcher.BeginInvoke(() => { ConsoleControl.LoadLogEntry(message); });
    }

    protected override void OnClosing()
    {
        base.OnClosing();
        if (logger is not null)
        {
            MainLogger.RemoveLogger(logger);
        }

    }

    protected override string GetLogDirectory()
    {
        return CoreUtils.GetPath();
    }
}
