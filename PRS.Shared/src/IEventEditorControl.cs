using System;
using PRS.Shared.Events;

namespace PRS.Shared
{
    /// <summary>
    /// The trigger and action grids that EventEditor hosts for one event type.
    /// </summary>
    public interface IEventEditorControl
    {
        IEventData Data { get; }

        event Action OnChanged;
    }
}
