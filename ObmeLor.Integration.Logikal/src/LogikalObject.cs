/*
 * Serves as the base for requests and responses. ToMessage wraps the subclass's method code and
 * its JSON-serialised properties in a LogikalMessage under an ID the caller supplies.
 */
using System;
using Newtonsoft.Json;

namespace ObmeLor.Integration.Logikal;

public abstract class LogikalObject
{
    public abstract LogikalMethod Method();
    public LogikalMessage ToMessage(Guid messageID)
    {
        return new LogikalMessage
        {
            ID = messageID,
            Method = Method(),
            Payload = JsonConvert.SerializeObject(this)
        };
    }
}
