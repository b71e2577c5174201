/*
 * Carries the Event that ran; it exposes no named variables, so every TryGetVariable lookup fails
 * with null.
 */
using Selnoto.Classes;
using Expressive;
using ObmeLor.Core;

namespace PRS.Shared.Events;

public class ScheduledEventDataModel: IEventDataModel
{
    public ScheduledEventDataModel(Event ev)
    {
        Event = ev;
    }

    public Event Event { get; set; }

    public bool TryGetVariable(string name, out object? value)
    {
        value = null;
        return false;
    }
    
}
