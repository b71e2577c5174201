namespace PRS.Shared.Events
{
    /// <summary>
    /// An action that fits any event type; EventUtils lists these apart from the typed actions.
    /// </summary>
    public interface IStandardEventAction<TEvent> : IEventAction<TEvent>
        where TEvent : IEvent
    {
    }
}
