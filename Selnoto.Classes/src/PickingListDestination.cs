/*
 * Defines the destinations a picking list can name, each with a Sequence and a Description.
 * PickingListDestinationLink is what another record holds to point at one, and it carries the
 * destination's ID and a Description of its own. The lookup offers ID and Description and sorts by
 * Sequence.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    public class PickingListDestination : Entity, IRemotable, IPersistent, ISequenceable, ILicense<ProjectManagementLicense>
    {
        private long _Sequence;
        private string _Description;

        /// <summary>
        /// Has no editor; within these files, only the lookup's sort order reads it.
        /// </summary>
        [NullEditor]
        public long Sequence
        {
            get => GetValue(ref _Sequence);
            set
            {
                if (_Sequence == value)
                    return;
                var old = Sequence;
                SetValue(ref _Sequence, value);
                if (old != Sequence)
                    OnPropertyChanged("Sequence", old, Sequence);
            }
        }

        [TextBoxEditor]
        public string Description
        {
            get { return GetValue(ref _Description); }
            set
            {
                if (Equals(_Description, value))
                    return;
                var old = Description;
                SetValue(ref _Description, value);
                if (old != Description)
                    OnPropertyChanged("Description", old, Description);
            }
        }
    }
    public class PickingListDestinationLink : EntityLink<PickingListDestination>
    {
        private Guid _ID;
        private string _Description;

        /// <summary>
        /// Chosen through a lookup over PickingListDestination records.
        /// </summary>
        [LookupEditor(typeof(PickingListDestination))]
        public override Guid ID
        {
            get { return GetValue(ref _ID); }
            set
            {
                // Guids compare by value, so assigning the same ID raises no event.
                if (_ID == value)
                    return;
                var old = ID;
                SetValue(ref _ID, value);
                if (old != ID)
                    OnPropertyChanged("ID", old, ID);
            }
        }

        /// <summary>
        /// Visible by default but hidden from editing, so the destination's text shows without
        /// being typed in.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue(ref _Description); }
            set
            {
                if (Equals(_Description, value))
                    return;
                var old = Description;
                SetValue(ref _Description, value);
                if (old != Description)
                    OnPropertyChanged("Description", old, Description);
            }
        }

    }
    public class PickingListDestinationLookups : EntityLookup<PickingListDestination>
    {
        public override Columns<PickingListDestination> DefineColumns() => Columns.None<PickingListDestination>()
            .Add(u => u.ID, u => u.Description);
        public override Filter<PickingListDestination> DefineFilter() => null;

        /// <summary>
        /// Orders choices by Sequence rather than by Description.
        /// </summary>
        public override SortOrder<PickingListDestination> DefineSortOrder() => new SortOrder<PickingListDestination>(x => x.Sequence);
    }
}
