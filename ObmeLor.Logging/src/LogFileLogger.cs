using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using ObmeLor.Core;

namespace ObmeLor.Logging
{
    /// <summary>
    /// Simple File-Based Logger System which writes both SQL and Log files to a folder on disk.
    /// </summary>
    public class LogFileLogger : LoggerBase
    {
        private string? _folder;
        /// <summary>
        /// Stores the location of the log files
        /// </summary>
        public string? Folder
        {
            get => _folder;
            [MemberNotNull(nameof(_folder))]
            private set => _folder = value;
        }
        /// <summary>
        /// Should this LogFile logger track 'sessions'? This means it will store all log messages issued in the date of its construction. After midnight, it will generate new log & journal files.
        /// </summary>
        private bool _trackSessions;
        
        /// <summary>
        /// Constructor - requires the output folder and whether or not to track sessions.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="trackSessions"></param>
        public LogFileLogger(string folder, bool trackSessions = false)
        {
            Folder = folder;
            _trackSessions = trackSessions;
            
            // Without session tracking the folder is only created later, on the first log or
            // journal write.
            if(trackSessions && !Directory.Exists(Folder))
                Directory.CreateDirectory(Folder);
        }

        private enum LogFileType
        {
            Log,
            Journal
        }

        // These are stored if _trackSessions is enabled.
        private DateTime _sessionDay;
        private string? _sessionLogFileName;
        private string? _sessionJournalFileName;
        
        private string SessionFileName(LogFileType logFile)
        {
            if (_trackSessions)
            {

                // Read once so the day check and both file names agree even if midnight passes
                // during this call.
                var today = DateTime.Today;

                // If we've got active session log & journal files, and they are pointing at the correct day, use them.
                if (_sessionLogFileName != null && _sessionJournalFileName != null && _sessionDay == today)
                {
                    // Both names are cached together so a session's log and journal always share
                    // the same suffix.
                    return logFile == LogFileType.Log ? _sessionLogFileName : _sessionJournalFileName;
                }
                _sessionLogFileName = Path.Combine(Folder, $"{today:yyyy-MM-dd}.log");
                _sessionJournalFileName = Path.Combine(Folder, $"{today:yyyy-MM-dd}.sql");
                
                // If the log files already exist, adjust the filenames to increment a counter until we find one that doesn't exist.
                if (File.Exists(_sessionLogFileName) || File.Exists(_sessionJournalFileName))
                {
                    // Numbering starts at 001, e.g. 2024-03-05_001.log and 2024-03-05_001.sql, and
                    // climbs until neither file exists.
                    var idx = 1;
                    do
                    {
                        _sessionLogFileName = Path.Combine(Folder, $"{today:yyyy-MM-dd}_{idx:d3}.log");
                        _sessionJournalFileName = Path.Combine(Folder, $"{today:yyyy-MM-dd}_{idx:d3}.sql");
                        idx++;
                    } while (File.Exists(_sessionLogFileName) || File.Exists(_sessionJournalFileName));
                }

                // Stored only after both names are chosen; a day change forces a fresh pair on the
                // next call.
                _sessionDay = today;
                return logFile == LogFileType.Log ? _sessionLogFileName : _sessionJournalFileName;
                
            }
            // Just return the current log files, without tracking them
            return logFile == LogFileType.Log ? Path.Combine(Folder, $"{DateTime.Today:yyyy-MM-dd}.log") : Path.Combine(Folder, $"{DateTime.Today:yyyy-MM-dd}.sql");
        }
        
        /// <summary>
        /// Determines whether the message should be sent to the log or to the SQL journal.
        /// </summary>
        /// <param name="logtype"></param>
        /// <param name="user"></param>
        /// <param name="message"></param>
        /// <param name="transaction"></param>
        public override void Send(LogType logtype, string user, string message, Guid transaction)
        {
            
            // In the case of Database logs, send it to the SQL journal by overriding the Send method.
            if (logtype == LogType.Database)
            {
                // Database messages bypass the LogTypes filter and the time, transaction and user
                // prefix; the raw text is written as is.
                UpdateJournal(message);
                return;
            }
            // Send log messages as normal.
            base.Send(logtype, user, message, transaction);
        }

        /// <summary>
        /// Static object intended to sync calls to <see cref="UpdateLogFile"/>.
        /// </summary>
        private static readonly object logfileLock = new();

        /// <summary>
        /// Sends the message to the log file.
        /// </summary>
        /// <param name="message"></param>
        protected override void DoSend(string message)
        {
            // A null or empty folder turns log writes into no-ops, but journal writes do not check
            // this.
            if(!string.IsNullOrEmpty(Folder))
                UpdateLogFile(message);
        }

        /// <summary>
        /// Write a line to the log file
        /// </summary>
        /// <param name="msg"></param>
        private void UpdateLogFile(string msg)
        {
            // Create the log directory if it doesn't exist.
            if(!Directory.Exists(Folder))
                Directory.CreateDirectory(Folder);

            // Resolved outside the lock, so concurrent first calls on one day may each pick a file
            // name.
            var LogFile = SessionFileName(LogFileType.Log);

            try
            {
                // The lock is static, so writes from every LogFileLogger instance, to any folder,
                // are serialised.
                lock (logfileLock)
                {
                    // Create the FileStream in Append mode, using 65536 bytes (64KB) of buffer space
                    // Create a new log file if required.
                    using var file = new StreamWriter(LogFile, true, Encoding.UTF8, 65536);
                    file.WriteLine(msg);
                    // Closing inside the lock flushes the buffer before another writer can append
                    // to the same file.
                    file.Close();
                }
            
            } catch (Exception e)
            {
                // Failures go to the console instead of rethrowing, so a write error never reaches
                // MainLogger.Send.
                Console.WriteLine("*** Failed to Update Log: " + e.Message);
                Console.WriteLine("*** Message: " + msg);
            }
        }
        
        /// <summary>
        /// Write a line to the database journal
        /// </summary>
        /// <param name="sql"></param>
        private void UpdateJournal(string sql)
        {

            var LogFile = SessionFileName(LogFileType.Journal);

            try
            {
                // Create the log directory if it doesn't exist.
                if(!Directory.Exists(Folder))
                    Directory.CreateDirectory(Folder);
                lock (logfileLock)
                {
                    // Create the FileStream in Append mode, using 65536 bytes (64KB) of buffer space
                    // Create a new log file if required.
                    using var file = new StreamWriter(LogFile, true, Encoding.UTF8, 65536);
                    file.WriteLine(sql);
                    file.Close();
                }
            
            } catch (Exception e)
            {
                Console.WriteLine("*** Failed to Update SQL Journal: " + e.Message);
                Console.WriteLine("*** Message: " + sql);
            }
        }
        
    }
}
