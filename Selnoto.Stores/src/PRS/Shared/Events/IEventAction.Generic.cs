namespace PRS.Shared.Events
{
    /// <summary>
    /// An action for one event type; EventUtils files action types by TEvent.
    /// </summary>
    public interface IEventAction<TEvent> : IEventAction
        where TEvent : IEvent
    {
    }
}
