/*
 * Routes log messages to the handlers attached to one static event, tagging each with a type, a
 * user id and a transaction Guid. Instance methods stamp the logger's own Transaction. The static
 * Send and SendFormat take an optional Guid and fall back to Guid.Empty. With no handler attached,
 * messages are dropped silently.
 */
using System;

namespace ObmeLor.Core;

public class Logger
{
    /// <summary>
    /// Each new logger gets a fresh random transaction id, so its messages can be grouped.
    /// </summary>
    public static Logger New()
    {
        return new Logger(Guid.NewGuid());
    }
    
    public Guid Transaction { get; set; }

    public Logger(Guid transaction)
    {
        Transaction = transaction;
    }
    
    /// <summary>
    /// The event is static and shared by every Logger instance, so one subscription receives all
    /// messages.
    /// </summary>
    public static event LogEvent? OnLog;

    public void Error(string message)
    {
        Send(LogType.Error, "", message);
    }

    public void Error(string userid, string message)
    {
        Send(LogType.Error, userid, message);
    }

    public void Info(string message)
    {
        Send(LogType.Information, "", message);
    }

    public void Info(string userid, string message)
    {
        Send(LogType.Information, userid, message);
    }

    public void Send(LogType logtype, string userid, string message)
    {
        if (OnLog is not null)
            OnLog.Invoke(logtype, userid, message, Transaction);
    }

    public static void Send(LogType logtype, string userid, string message, Guid? transaction = null)
    {
        if (OnLog is not null)
            OnLog.Invoke(logtype, userid, message, transaction ?? Guid.Empty);
    }
    
    public static void SendFormat(LogType logtype, string userid, string message, Guid? transaction, params object[]?parameters)
    {
        if (OnLog is not null)
            OnLog.Invoke(logtype, userid, string.Format(message, parameters), transaction ?? Guid.Empty);
    }
    
    /// <summary>
    /// Main's transaction equals what the static overloads use when given null.
    /// </summary>
    public static Logger Main = new Logger(Guid.Empty);
}

public enum LogType
{
    Information,
    Query,
    Update,
    Error,
    Important,

    /// <summary>
    /// Aliases share numeric values, so Debug equals Information and handlers cannot tell them
    /// apart.
    /// </summary>
    Info = Information, Message = Information, Debug = Information, All = Information,
    Read = Query, Database = Update, Warning = Important, Warn = Important, Fatal = Error
}

public delegate void LogEvent (LogType type, string userid, string message, Guid transaction);
