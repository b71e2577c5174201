/*
 * Defines a link to a parcel whose ID is picked through a lookup over ConsignmentParcel records,
 * with a Description stored beside it that is hidden and not editable. Each setter skips an equal
 * value, stores the new one under the property's name, then raises a change event with the old
 * value and the value read back.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Reference to a parcel picked through a lookup; only the ID is chosen here.
    /// </summary>
    public class ConsignmentParcelLink : EntityLink<ConsignmentParcel>
    {
        [LookupEditor(typeof(ConsignmentParcel))]
        public override Guid ID
        {
            get { return GetValue<Guid>(nameof(ID)); }
            set
            {
                if (ID == value) return;
                var from = ID;
                SetValue(nameof(ID), value);
                OnPropertyChanged(nameof(ID), from, ID);
            }
        }
        
        [EditorSequence(1)]
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
        public string Description
        {
            get { return GetValue<string>(nameof(Description)); }
            set
            {
                if (Description == value) return;
                var from = Description;
                SetValue(nameof(Description), value);
                OnPropertyChanged(nameof(Description), from, Description);
            }
        }
    }
}
