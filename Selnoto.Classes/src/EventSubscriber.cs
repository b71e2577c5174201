/*
 * Links events to employees as a many-to-many entity, with a subscriber type on each link. Viewing
 * requires CanView<Event>, while both editing and deleting are gated by CanEdit<Event>.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Event>), CanEdit = typeof(CanEdit<Event>), CanDelete = typeof(CanEdit<Event>))]
    public class EventSubscriber : Entity, IRemotable, IPersistent, IManyToMany<Event, Employee>, ILicense<CoreLicense>
    {
        /// <summary>
        /// Adds default columns for the event code, the employee code and name, and the subscriber
        /// type, reaching through the link properties.
        /// </summary>
        static EventSubscriber()
        {
            DefaultColumns.Add<EventSubscriber>(x => x.Event.Code);
            DefaultColumns.Add<EventSubscriber>(x => x.Employee.Code);
            DefaultColumns.Add<EventSubscriber>(x => x.Employee.Name);
            DefaultColumns.Add<EventSubscriber>(x => x.SubscriberType);
        }

        private EventLink _event;

        public EventLink Event { get => GetValue(ref _event); set => SetValue(ref _event, value); }
        
        private EmployeeLink _employee;
        [EditorSequence(1)]
        public EmployeeLink Employee { get => GetValue(ref _employee); set => SetValue(ref _employee, value); }

        private EventSubscriberType _subscriberType;
        [EditorSequence(2)]
        public EventSubscriberType SubscriberType { get => GetValue(ref _subscriberType); set => SetValue(ref _subscriberType, value); }
    }
}
