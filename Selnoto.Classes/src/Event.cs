/*
 * Declares the Event entity, which holds a code, description, type, data, notification settings
 * and two flags, plus EventLink for referencing an event by ID, code and description. A static
 * constructor registers default columns once for the type, and the instance constructor sets
 * starting values. EditorSequence numbers 1 to 7 order the edited properties, while Data has a
 * NullEditor and no sequence number.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class Event : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        /// <summary>
        /// Runs once, before Event is first used, and adds Code, Description and EventType as
        /// default columns in that order.
        /// </summary>
        static Event()
        {
            DefaultColumns.Add<Event>(e => e.Code);
            DefaultColumns.Add<Event>(e => e.Description);
            DefaultColumns.Add<Event>(e => e.EventType);
        }

        private String _code;
        [UniqueCodeEditor]
        [EditorSequence(1)]
        public String Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }

        private String _description;
        [TextBoxEditor]
        [EditorSequence(2)]
        public String Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }

        private EventType _eventType;
        [EditorSequence(3)]
        public EventType EventType { get => GetValue(ref _eventType); set => SetValue(ref _eventType, value); }

        private String _data;
        [NullEditor]
        public String Data { get => GetValue(ref _data); set => SetValue(ref _data, value); }

        private String _notificationExpression;
        [EditorSequence(4)]
        [ExpressionEditor]
        public String NotificationExpression { get => GetValue(ref _notificationExpression); set => SetValue(ref _notificationExpression, value); }

        private Boolean _notificationsEnabled;
        [Comment("Sets whether notifications are automatically sent when the event triggers. If false, the notifications must be manually sent by the event actions.")]
        [EditorSequence(5)]
        public Boolean NotificationsEnabled { get => GetValue(ref _notificationsEnabled); set => SetValue(ref _notificationsEnabled, value); }

        private bool _enabled;
        [EditorSequence(6)]
        public bool Enabled { get => GetValue(ref _enabled); set => SetValue(ref _enabled, value); }

        private bool _visible;
        [Comment("Marks whether non-managers (users without the CanManageEvents security token) can view this event.")]
        [EditorSequence(7)]
        public bool Visible { get => GetValue(ref _visible); set => SetValue(ref _visible, value); }

        /// <summary>
        /// New events start visible, enabled and with notifications on, and every string field
        /// starts as an empty string rather than null; EventType keeps its type's default. The
        /// fields are assigned directly rather than through SetValue.
        /// </summary>
        public Event()
        {
            _visible = true;
            _enabled = true;
            _notificationsEnabled = true;
            _notificationExpression = "";
            _data = "";
            _description = "";
            _code = "";
        }
    }

    /// <summary>
    /// Holds only an event's ID, Code and Description; Code and Description carry no editor
    /// attributes, unlike the ID's popup editor.
    /// </summary>
    public class EventLink : EntityLink<Event>
    {
        private Guid _id;
        [CodePopupEditor(typeof(Event))]
        public override Guid ID { get => GetValue(ref _id); set => SetValue(ref _id, value); }

        private String _code;
        public String Code { get => GetValue(ref _code); set => SetValue(ref _code, value); }
        
        private String _description;
        public String Description { get => GetValue(ref _description); set => SetValue(ref _description, value); }
    }
}
