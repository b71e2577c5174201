/*
 * Enumerates event triggers, after save or scheduled, and subscriber kinds, notification or email.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public enum EventType
    {
        AfterSave,
        Scheduled
    }
    
    public enum EventSubscriberType
    {
        Notification,
        Email
    }
}
