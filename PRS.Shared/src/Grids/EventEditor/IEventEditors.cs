using PRS.Shared.Events;

namespace PRS.Shared.Grids.EventEditor
{
    /// <summary>
    /// An editor for an event action of any type; EventActionEditors creates it by the action's type.
    /// </summary>
    public interface IEventActionEditor
    {
        bool Edit(IEventAction action, IEventDataModelDefinition dataModelDefinition);
    }

    /// <summary>
    /// An editor for an event trigger of any type; EventTriggerEditors creates it by the trigger's type.
    /// </summary>
    public interface IEventTriggerEditor
    {
        bool Edit(IEventTrigger trigger);
    }
}
