/*
 * A link to a KanbanPriority that carries its ID together with Colour, Code, Description,
 * IsDefault and Sequence, the same names KanbanPriority defines. Each property uses the guarded
 * setter: equal values return early, and otherwise the old value is read, the new one stored
 * through SetValue, and OnPropertyChanged raised. KanbanPriorityLookups lists every priority for
 * selection, showing ID, Code and Description and ordering by Sequence.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class KanbanPriorityLink : EntityLink<KanbanPriority>
    {
        /// <summary>
        /// ID is edited through a lookup over KanbanPriority with AllowEmpty set to false.
        /// </summary>
        [LookupEditor(typeof(KanbanPriority),AllowEmpty = false)]
        public override Guid ID
        {
            get => GetValue<Guid>(typeof(Guid), ref _iD);
            set
            {
                // Guid equality guard. A link never assigned holds Guid.Empty, and reassigning the
                // same ID raises no change.
                if (_iD == value)
                    return;

                object oldValue = ID;
                SetValue(typeof(Guid), ref _iD, value);
                object newValue = ID;

                OnPropertyChanged(nameof(ID), oldValue, newValue);
            }
        }
        /// <summary>
        /// Backing field for ID, named _iD.
        /// </summary>
        private Guid _iD;

        [ColorEditor]
        public string Colour
        {
            get => GetValue<string>(typeof(string), ref _colour);
            set
            {
                // Static string.Equals is ordinal and null-aware; two nulls count as equal, but
                // null and "" do not.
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
        /// Code and Description carry no editor attribute, unlike Colour and Sequence.
        /// </summary>
        public string Code
        {
            get => GetValue<string>(typeof(string), ref _code);
            set
            {
                if (string.Equals(_code, value))
                    return;

                object oldValue = Code;
                SetValue(typeof(string), ref _code, value);
                object newValue = Code;

                OnPropertyChanged(nameof(Code), oldValue, newValue);
            }
        }
        private string _code;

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

        public bool IsDefault
        {
            get => GetValue<bool>(typeof(bool), ref _isDefault);
            set
            {
                // Equal bool values exit before SetValue, so no event is raised.
                if (_isDefault == value)
                    return;

                object oldValue = IsDefault;
                SetValue(typeof(bool), ref _isDefault, value);
                object newValue = IsDefault;

                OnPropertyChanged(nameof(IsDefault), oldValue, newValue);
            }
        }
        private bool _isDefault;

        [NullEditor]
        public long Sequence
        {
            get => GetValue<long>(typeof(long), ref _sequence);
            set
            {
                // A long, matching KanbanPriority.Sequence. It defaults to 0 until assigned.
                if (_sequence == value)
                    return;

                object oldValue = Sequence;
                SetValue(typeof(long), ref _sequence, value);
                object newValue = Sequence;

                OnPropertyChanged(nameof(Sequence), oldValue, newValue);
            }
        }
        private long _sequence;
    }

    public class KanbanPriorityLookups : EntityLookup<KanbanPriority>
    {
        /// <summary>
        /// Columns shown when choosing a priority: ID, Code and Description.
        /// </summary>
        public override Columns<KanbanPriority> DefineColumns()
        {
            return Columns.None<KanbanPriority>().Add(x => x.ID, x => x.Code, x => x.Description);
        }

        public override Filter<KanbanPriority> DefineFilter()
        {
            // No restriction: every KanbanPriority is offered, unlike KanbanLookups, which hides
            // closed Kanbans.
            return Filter.All<KanbanPriority>();
        }

        public override SortOrder<KanbanPriority> DefineSortOrder()
        {
            // Priorities are listed by Sequence, so their order follows that field rather than
            // Code.
            return new SortOrder<KanbanPriority>(x => x.Sequence);
        }
    }
}
