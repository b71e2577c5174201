/*
 * Delegate that passes a notification message from its sender.
 */
namespace ObmeLor.Core;

public delegate void ImportNotificationEvent(object sender, string message);
