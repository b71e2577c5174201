/*
 * Stores one destination option, an ordering number and a text description, for requisitions to
 * point at. Sequence has no editor; the destination lookups sort by it in ascending order.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Obsolete("Replaced with PickingListDestination")]
    public class RequisitionDestination: Entity, IRemotable, IPersistent, ISequenceable, ILicense<ProjectManagementLicense>
    {
        
        [NullEditor]
        public long Sequence
        {
            get { return GetValue<long>(nameof(Sequence), ref sequence); }
            set
            {
                // Equal values return early, so no change event is raised for them.
                if (sequence == value)
                    return;
                var old = Sequence;
                SetValue(nameof(Sequence), ref sequence, value);
                var @new = Sequence;
                OnPropertyChanged(nameof(Sequence), old, @new);
            }
        }

        [TextBoxEditor]
        public string Description
        {
            get { return GetValue<string>(nameof(Description), ref description); }
            set
            {
                // Ordinal comparison, so a case-only change still counts as an edit.
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue(nameof(Description), ref description, value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }

        private long sequence;
        private string? description;
    }
}
