/*
 * A priority level that Kanban items refer to, stored as a persistent, remotable, mergeable and
 * sequenceable entity under the task management licence. Each property uses the same guarded
 * setter: an equal value returns early; otherwise the old value is read, the new one stored
 * through SetValue, and OnPropertyChanged raised with both. ToString joins Code and Description
 * for display.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Task Management")]
    public class KanbanPriority : Entity, IRemotable, IPersistent, ILicense<TaskManagementLicense>, IMergeable, ISequenceable
    {
        /// <summary>
        /// Edited with UniqueCodeEditor, visible by default. ToString puts Code first.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default)]
        public string Code
        {
            get => GetValue<string>(typeof(string), ref _code);
            set
            {
                // Ordinal comparison; null and empty strings are treated as different values.
                if (string.Equals(_code, value))
                    return;

                object oldValue = Code;
                SetValue(typeof(string), ref _code, value);
                object newValue = Code;

                OnPropertyChanged(nameof(Code), oldValue, newValue);
            }
        }
        private string _code;

        [TextBoxEditor()]
        public string Description
        {
            get => GetValue<string>(typeof(string), ref _description);
            set
            {
                if (string.Equals(_description, value))
                    return;

                object oldValue = Description;
                SetValue(typeof(string), ref _description, value);
                object newValue = Description;

                OnPropertyChanged(nameof(Description), oldValue, newValue);
            }
        }
        private string _description;

        /// <summary>
        /// Held as a plain string edited by ColorEditor; this class does no format check on it.
        /// </summary>
        [ColorEditor]
        public string Colour
        {
            get => GetValue<string>(typeof(string), ref _colour);
            set
            {
                if (string.Equals(_colour, value))
                    return;

                object oldValue = Colour;
                SetValue(typeof(string), ref _colour, value);
                object newValue = Colour;

                OnPropertyChanged(nameof(Colour), oldValue, newValue);
            }
        }
        private string _colour;

        /// <summary>
        /// A flag only; nothing in this class compares it against other priorities.
        /// </summary>
        [NullEditor]
        public bool IsDefault
        {
            get => GetValue<bool>(typeof(bool), ref _isDefault);
            set
            {
                if (_isDefault == value)
                    return;

                object oldValue = IsDefault;
                SetValue(typeof(bool), ref _isDefault, value);
                object newValue = IsDefault;

                OnPropertyChanged(nameof(IsDefault), oldValue, newValue);
            }
        }
        private bool _isDefault;

        /// <summary>
        /// A long sequence value. KanbanPriorityLookups orders priorities by it.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(typeof(long), ref _sequence);
            set
            {
                if (_sequence == value)
                    return;

                object oldValue = Sequence;
                SetValue(typeof(long), ref _sequence, value);
                object newValue = Sequence;

                OnPropertyChanged(nameof(Sequence), oldValue, newValue);
            }
        }
        private long _sequence;

        /// <summary>
        /// Example: Code "P1" with Description "Urgent" gives "P1: Urgent". A null Description
        /// interpolates as empty, giving "P1: ".
        /// </summary>
        public override string ToString()
        {
            return $"{Code}: {Description}";
        }
    }
}
