/*
 * Defines a trolley entity with a code, description, active flag and sequence. It also defines a
 * link type that refers to a trolley by ID and carries its code and description, and a lookup that
 * lists active trolleys in Sequence order. Setters share one pattern: an unchanged value returns
 * early, otherwise the old value is captured, the new one is stored and both are passed to
 * OnPropertyChanged.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [UserTracking(typeof(ManufacturingPacket))]
    public class ManufacturingTrolley : Entity, IRemotable, IPersistent, ILicense<ManufacturingLicense>, IImportable, IExportable, ISequenceable
    {
        /// <summary>
        /// New trolleys start active, so the lookup below offers them until Active is cleared.
        /// </summary>
        public ManufacturingTrolley()
        {
            Active = true;
        }

        [EditorSequence(1)]
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                // Ordinal comparison means changing "T1" to "t1" counts as a change.
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var pCode = Code;

                SetValue(nameof(Code), value);
                OnPropertyChanged(nameof(Code), pCode, Code);
            }
        }

        [EditorSequence(2)]
        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                var pDescription = Description;

                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), pDescription, Description);
            }
        }

        [EditorSequence(3)]
        [CheckBoxEditor]
        public bool Active
        {
            get { return GetValue<bool>(nameof(Active)); }
            set
            {
                if (Active == value) return;
                var pActive = Active;

                SetValue(nameof(Active), value);
                OnPropertyChanged(nameof(Active), pActive, Active);
            }
        }

        [NullEditor]
        public long Sequence
        {
            get { return GetValue<long>(nameof(Sequence)); }
            set
            {
                if (Sequence == value) return;
                var pSequence = Sequence;

                SetValue(nameof(Sequence), value);
                OnPropertyChanged(nameof(Sequence), pSequence, Sequence);
            }
        }
    }

    public class ManufacturingTrolleyLink : EntityLink<ManufacturingTrolley>
    {
        /// <summary>
        /// The ID is chosen through a lookup editor over trolleys. Code and Description below are
        /// hidden from editing, so the ID is the field a user picks.
        /// </summary>
        [LookupEditor(typeof(ManufacturingTrolley))]
        public override Guid ID
        {
            get
            {
                return GetValue<Guid>(nameof(ID));
            }
            set
            {
                // Guid equality means that selecting the same trolley again neither stores nor
                // reports anything.
                if (ID ==  value)
                    return;
                var pID = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), pID, ID);
            }
        }
       
        [CodeEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string Code
        {
            get { return GetValue<string>(nameof(Code)); }
            set
            {
                if (string.Equals(Code, value, StringComparison.Ordinal)) return;
                var pCode = Code;

                SetValue(nameof(Code), value);
                OnPropertyChanged(nameof(Code), pCode, Code);
            }
        }

        [TextBoxEditor(Editable = Editable.Hidden)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (string.Equals(Description, value, StringComparison.Ordinal)) return;
                var pDescription = Description;

                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), pDescription, Description);
            }
        }
    }

    public class ManufacturingTrolleyLookups : EntityLookup<ManufacturingTrolley>
    {
        public override Columns<ManufacturingTrolley> DefineColumns() => Columns.None<ManufacturingTrolley>().Add(
            x => x.ID,
            x => x.Code,
            x => x.Description
        );

        /// <summary>
        /// Only trolleys with Active set to true are offered. Clearing Active therefore removes a
        /// trolley from lookups while the record itself remains.
        /// </summary>
        public override Filter<ManufacturingTrolley> DefineFilter() => Filter<ManufacturingTrolley>.Where(x => x.Active).IsEqualTo(true);

        /// <summary>
        /// Lookup rows are ordered by Sequence.
        /// </summary>
        public override SortOrder<ManufacturingTrolley> DefineSortOrder()
        {
            return new SortOrder<ManufacturingTrolley>(x => x.Sequence);
        }
    }
}
