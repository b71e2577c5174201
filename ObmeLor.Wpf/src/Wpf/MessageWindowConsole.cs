/*
 * Console window that shows the contents of a single log file. The constructor records the file
 * and turns off the console's load-log button. When the window loads, the file's lines are fed
 * into the console if the file exists. The log directory is CoreUtils.GetPath().
 */
using ObmeLor.Core;

using System.Collections.Generic;
using System.IO;


namespace ObmeLor.Wpf
{
    public class MessageWindowConsole : ObmeLor.Wpf.Console.Console
    {
        public string FileName { get; set; }

        public MessageWindowConsole(string description, string file) : base(description)
        {
            FileName = file;
            ConsoleControl.AllowLoadLogButton = false;
        }

        protected override void OnLoaded()
        {
            base.OnLoaded();

            // A missing file just leaves the console empty.
            if (File.Exists(FileName))
            {
                IEnumerable<string> logs = File.ReadLines(FileName);
                ConsoleControl.LoadLogEntries(logs);
            }
        }

        protected override string GetLogDirectory()
        {
            return CoreUtils.GetPath();
        }
    }
}
