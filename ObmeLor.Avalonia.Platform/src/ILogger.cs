/*
 * Logging contract for categorised entries, plain and error messages and exceptions, plus reading
 * the log back.
 */
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

/// <summary>
/// Explicit values keep each number stable if members are reordered.
/// </summary>
public enum LogType
{
    Query = 0,
    Save = 1,
    Delete = 2,
    Validate = 3,
    UIUpdate = 4,
    BackgroundProcess = 5
}

public interface ILogger : ILoggable
{
    void Log(LogType type, string entitytype, string message, string page);

    void Log(string message);
    void LogError(string message);
    
    void LogExceptionMessage(Exception exception, string tag = "");

    string ReadLog();
}
