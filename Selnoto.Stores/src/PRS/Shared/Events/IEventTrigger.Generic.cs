using System;
using ObmeLor.Core;

namespace PRS.Shared.Events
{
    /// <summary>
    /// Typed trigger, where Check decides from the data model whether the trigger applies.
    /// </summary>
    public interface IEventTrigger<TEvent, TDataModel> : IEventTrigger
        where TEvent : IEvent<TDataModel> 
        where TDataModel : IEventDataModel
    {
        Boolean Check(TDataModel dataModel);
    }
}
