/*
 * Console window that shows log output as it arrives. Loading registers an EventLogger with
 * MainLogger, and closing removes it again. Each message is passed to the UI thread through the
 * dispatcher before it is added to the console control.
 */
using System;
using System.Runtime.CompilerServices;

using ObmeLor.Core;
using ObmeLor.Clients;
using PRSClasses;
using Selnoto.Classes;

using ObmeLor.Wpf;
using ObmeLor.Wpf.Console;
using ObmeLor.Logging;

namespace PrivaTor
{
    public class DesktopConsole : ObmeLor.Wpf.Console.Console
    {
        private EventLogger? logger;
        
        public DesktopConsole(string description) : base(description)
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
            // BeginInvoke queues the entry onto the window's thread, so messages logged from other
            // threads can still update the control.
            Dispatcher.BeginInvoke(() =>
            {
                ConsoleControl.LoadLogEntry(message);
            });
        }

        protected override void OnClosing()
        {
            base.OnClosing();
            if (logger != null)
                MainLogger.RemoveLogger(logger);
        }

        protected override string GetLogDirectory()
        {
            return CoreUtils.GetPath();
        }
    }
}
