/*
 * Delegate that passes a log message from its sender.
 */
namespace ObmeLor.Core;

public delegate void ImportLogEvent(object sender, string message);
