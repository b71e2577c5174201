using System.Collections.Generic;
using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// A trigger composed of child triggers with the same event and data model types.
    /// </summary>
    public interface IEventTriggerParent<TEvent, TDataModel> : IEventTrigger<TEvent, TDataModel>
        where TEvent : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        public List<IEventTrigger<TEvent, TDataModel>> ChildTriggers { get; }
    }
}
