/*
 * Pairs one event with its trigger and action lists. The non-generic IEventData view exposes that
 * same event, and notification building is handed to the event itself.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Selnoto.Classes;
using ObmeLor.Core;

namespace PRS.Shared.Events
{
    public class EventData<T, TDataModel> : IEventData, IPolymorphicallySerialisable
        where T : IEvent<TDataModel>
        where TDataModel : IEventDataModel
    {
        public T Event { get; set; }
        
        public List<IEventTrigger<T, TDataModel>> Triggers { get; set; }
        
        public List<IEventAction<T>> Actions { get; set; }
        
        IEvent IEventData.Event => Event;

        /// <summary>
        /// Collects variable names from every trigger and then every action, with duplicates
        /// removed.
        /// </summary>
        public IEnumerable<string> ReferencedVariables =>
            Triggers.SelectMany(x => x.ReferencedVariables)
                .Concat(Actions.SelectMany(x => x.ReferencedVariables))
                .Distinct();
        
        public EventData(T eventData)
        {
            Event = eventData;
            Triggers = new List<IEventTrigger<T, TDataModel>>();
            Actions = new List<IEventAction<T>>();
        }
        
        /// <summary>
        /// Used for deserialisation: it starts with a default event and empty lists, which the
        /// serialiser then fills in.
        /// </summary>
        [JsonConstructor]
        private EventData() : this(default(T)!)
        {
        }

        public Notification GenerateNotification(TDataModel model)
        {
            return Event.GenerateNotification(model);
        }
    }
}
