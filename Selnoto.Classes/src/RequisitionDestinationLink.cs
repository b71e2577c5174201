/*
 * Holds a reference to a RequisitionDestination: an ID that users pick through a lookup over
 * destinations, plus a Description shown alongside it. Both setters return early on equal values
 * before SetValue and the change event.
 */
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [Obsolete("Replaced with PickingListDestinationLink")]
    public class RequisitionDestinationLink : EntityLink<RequisitionDestination>
    {
        [LookupEditor(typeof(RequisitionDestination))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID), ref id); }
            set
            {
                if (id == value)
                    return;
                var old = ID;
                SetValue(nameof(ID), ref id, value);
                var @new = ID;
                OnPropertyChanged(nameof(ID), old, @new);
            }
        }

        /// <summary>
        /// Visible by default but hidden from editing, so it only displays the linked destination's
        /// text.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public string? Description
        {
            get { return GetValue<string?>(nameof(Description), ref description); }
            set
            {
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;
                var old = Description;
                SetValue(nameof(Description), ref description, value);
                var @new = Description;
                OnPropertyChanged(nameof(Description), old, @new);
            }
        }

        private Guid id;
        private string? description;
    }
}
