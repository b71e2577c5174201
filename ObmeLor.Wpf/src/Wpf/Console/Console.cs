/*
 * Hosts a ConsoleControl as the whole content of a 1200 by 800 window and turns the control's load
 * and close requests into file handling. A subclass supplies the folder the open dialog starts in.
 * It may also override the loaded and closing hooks, which the window's own events forward to.
 * Loading a file switches the title to the file's path, and closing the log restores the
 * description the window was built with.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using Microsoft.Win32;

namespace ObmeLor.Wpf.Console;

public abstract class Console : Window
{

    public ConsoleControl ConsoleControl { get; set; }

    private readonly string Description;
    
    public Console(string description)
    {
        ConsoleControl = new ConsoleControl();
        ConsoleControl.OnLoadLog += ConsoleControl_OnLoadLog;
        ConsoleControl.OnCloseLog += ConsoleControl_OnCloseLog;
        Content = ConsoleControl;
        Height = 800;
        Width = 1200;
        Loaded += Console_Loaded;
        Closing += Console_Closing;

        Title = description;
        this.Description = description;
    }

    private void ConsoleControl_OnCloseLog()
    {
        Title = Description;
        ConsoleControl.LoadedLog = false;
    }

    private void ConsoleControl_OnLoadLog()
    {
        var dlg = new OpenFileDialog
        {
            InitialDirectory = GetLogDirectory()
        };
        if (dlg.ShowDialog() is true)
        {
            // ReadLines is lazy, so the file is actually read while LoadLogEntries enumerates the
            // lines.
            var lines = File.ReadLines(dlg.FileName);
            ConsoleControl.LoadLogEntries(lines);
            ConsoleControl.LoadedLog = true;
            Title = dlg.FileName;
        }
    }

    protected abstract string GetLogDirectory();

    protected virtual void OnLoaded()
    {
        
    }

    protected virtual void OnClosing()
    {
        
    }
    
    private void Console_Closing(object? sender, CancelEventArgs e)
    {
        OnClosing();
    }

    private void Console_Loaded(object sender, RoutedEventArgs e)
    {
        OnLoaded();
    }
}
