/*
 * Writes application log entries through Serilog to one file per day, creating the Serilog logger
 * lazily on first use. CheckLogger picks the folder, names the file after today's date, deletes
 * every other log file with the same extension there and builds the writer. Each logging method
 * calls it first. ReadLog returns the current file's text, or an empty string.
 */
using System;
using System.IO;
using ObmeLor.Core;
using Serilog;
using Serilog.Core;

namespace ObmeLor.Avalonia.Platform;

public class DefaultLogger : ILogger
{
    public Core.Logger? Logger { get; set; }
    private String _logFilePath = "";
    private Serilog.Core.Logger? _serilog;
    private Serilog.Core.Logger CheckLogger()
    {
        if (_serilog == null)
        {
            // iOS uses the Resources folder. Elsewhere Documents is used without checking that it
            // exists, and CreateDirectory below creates it if it is missing.
            var folderPath = OperatingSystem.IsIOS()
                ? Environment.GetFolderPath(Environment.SpecialFolder.Resources)
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments,
                    Environment.SpecialFolderOption.DoNotVerify);
            // The date is fixed when the logger is first built, so a process running past midnight
            // keeps writing to the earlier day's file.
            var filename = $"{DateTime.Today:yyyy-MMM-dd}.prsmobile";
            _logFilePath = Path.Combine(folderPath, filename);
            Directory.CreateDirectory(folderPath);
            foreach (var filePath in Directory.GetFiles(folderPath, "*.prsmobile"))
            {
                // The names are compared ignoring case, and every file except today's is deleted,
                // so only one day's log remains.
                if (string.Equals(filename.ToUpper(), Path.GetFileName(filePath).ToUpper()) == false)
                {
                    File.Delete(filePath);
                }  
            }
            
            _serilog = new LoggerConfiguration()
                .WriteTo
                .File(_logFilePath,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024*1024*1024,
                    retainedFileCountLimit: 31)
                .CreateLogger();
        }

        return _serilog;
    }

    public virtual void Log(LogType type, String entitytype, String message, String page)
    {
        CheckLogger().Information("{Type} {Entity} {Message} {Page}", type, entitytype, message, page);
    }

    public virtual void Log(String message)
    {
        CheckLogger().Information("{Log}", message);
    }

    public virtual void LogError(String message)
    {
        CheckLogger().Error("{Log}", message);
    }

    public virtual void LogExceptionMessage(Exception exception, String tag = "")
    {
        CheckLogger();
        // A blank or whitespace-only tag is left out of the entry.
        if (string.IsNullOrWhiteSpace(tag))
            _serilog?.Error("{Message} {StackTrace}", exception.Message, exception.StackTrace);
        else
            _serilog?.Error("{Tag} {Message} {StackTrace}", tag, exception.Message, exception.StackTrace);
    }

    public virtual String ReadLog()
    {
        CheckLogger();
        try
        {
            if (!File.Exists(_logFilePath)) return "";    //No Log File

            // FileShare.ReadWrite lets the read go ahead while Serilog still holds the file open
            // for writing.
            using (var stream = new FileStream(_logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
        catch
        {
            // Any read failure yields an empty string, the same result as a missing file.
            return "";       //Error
        }
    }
}
