using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Logging;

/// <summary>
/// Loggers is a plain List with no locking, so adding or removing loggers while another thread
/// sends can throw during enumeration.
/// </summary>
public static class MainLogger
{
    /// <summary>
    /// List of loggers used to log messages.
    /// </summary>
    private static List<LoggerBase> Loggers = new();

    /// <summary>
    /// Add a new logger implementation. At least one logger must be added in order to generate output.
    /// </summary>
    /// <param name="logger"></param>
    public static void AddLogger(LoggerBase logger)
    {
        Loggers.Add(logger);
    }

    /// <summary>
    /// Remove a logger that was previously added by <see cref="AddLogger"/>
    /// </summary>
    /// <param name="logger"></param>
    public static void RemoveLogger(LoggerBase logger)
    {
        // Removes only the first matching instance; a logger added twice stays registered once.
        Loggers.Remove(logger);
    }

    /// <summary>
    /// Sends a message to every registered logger.
    /// </summary>
    /// <param name="logType"></param>
    /// <param name="user"></param>
    /// <param name="message"></param>
    /// <param name="transaction"></param>
    public static void Send(LogType logType, string user, string message, Guid transaction = default)
    {
        foreach (var logger in Loggers)
        {
            try
            {
                // Each logger is isolated so one failing output does not stop the remaining
                // loggers from receiving the message.
                logger.Send(logType, user, message, transaction);    
            }
            catch (Exception e)
            {
                // The error is reported through Logger.Send rather than this list.
                Logger.Send(LogType.Error, "LOGERROR", $"Exception in Logger.Send ({e.Message}) Message=[{message}]");
            }
        }
        
    }

    /// <summary>
    /// Called when the application's logging subsystem is stopping.
    /// </summary>
    public static void Stop()
    {
        // Stop runs in registration order and an exception from one logger stops the rest from
        // being stopped.
        foreach (var logger in Loggers)
            logger.Stop();
    }
}
