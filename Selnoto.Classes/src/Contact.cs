/*
 * Defines the contact record: name, address, phone numbers, email, notes and a favourite flag,
 * each kept in the entity's value store under its own property name. Every setter returns early on
 * an equal value; otherwise it stores the new one and raises a change event with the old value and
 * the value read back. The constructor sets the five text fields through those setters, so a new
 * contact begins with empty strings. Address and Favourite are left as the store provides them.
 */
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Standalone contact record; EditorSequence sets the form order Name, Address, Telephone,
    /// Mobile, Email, Notes, Favourite.
    /// </summary>
    [UserTracking(typeof(User))]
    public class Contact : Entity, IRemotable, IPersistent, IContact, ILicense<CoreLicense>, IExportable, IImportable, IMergeable
    {
        /// <summary>
        /// Address has no editor attribute, only its position in the form order.
        /// </summary>
        [EditorSequence(2)]
        public Address Address
        {
            get { return GetValue<Address>(nameof(Address)); }
            set
            {
                // Address is compared with Equals rather than by reference, so setting an equal
                // address raises no change event.
                if (Equals(Address, value)) return;
                var from = Address;
                SetValue(nameof(Address), value);
                OnPropertyChanged(nameof(Address), from, Address);
            }
        }

        /// <summary>
        /// Notes are kept but hidden from the default editor layout.
        /// </summary>
        [MemoEditor(Visible = Visible.Hidden)]
        [EditorSequence(6)]
        public string Notes
        {
            get { return GetValue<string>(nameof(Notes)); }
            set
            {
                // Notes is compared and stored like the visible fields; hiding it changes only the
                // layout.
                if (Notes == value) return;
                var from = Notes;
                SetValue(nameof(Notes), value);
                OnPropertyChanged(nameof(Notes), from, Notes);
            }
        }

        [CheckBoxEditor]
        [EditorSequence(7)]
        public bool Favourite
        {
            get { return GetValue<bool>(nameof(Favourite)); }
            set
            {
                if (Favourite == value) return;
                var from = Favourite;
                SetValue(nameof(Favourite), value);
                OnPropertyChanged(nameof(Favourite), from, Favourite);
            }
        }
        /// <summary>
        /// Declared after Address, Notes and Favourite, yet placed first on the form as sequence 1.
        /// </summary>
        [TextBoxEditor(Visible=Visible.Default)]
        [EditorSequence(1)]
        public string Name
        {
            get { return GetValue<string>(nameof(Name)); }
            set
            {
                if (Name == value) return;
                string from = Name;
                SetValue(nameof(Name), value);
                string to = Name;
                OnPropertyChanged(nameof(Name), from, to);
            }
        }
        [TextBoxEditor(Visible=Visible.Default)]
        [EditorSequence(3)]
        public string Telephone
        {
            get { return GetValue<string>(nameof(Telephone)); }
            set
            {
                if (Telephone == value) return;
                string from = Telephone;
                SetValue(nameof(Telephone), value);
                string to = Telephone;
                OnPropertyChanged(nameof(Telephone), from, to);
            }
        }

        [TextBoxEditor(Visible=Visible.Default)]
        [EditorSequence(4)]
        public string Mobile
        {
            get { return GetValue<string>(nameof(Mobile)); }
            set
            {
                if (Mobile == value) return;
                string from = Mobile;
                SetValue(nameof(Mobile), value);
                string to = Mobile;
                OnPropertyChanged(nameof(Mobile), from, to);
            }
        }

        [TextBoxEditor(Visible=Visible.Default)]
        [EditorSequence(5)]
        public string Email
        {
            get { return GetValue<string>(nameof(Email)); }
            set
            {
                if (Email == value) return;
                // The this qualifier reads the same property as the bare Email used elsewhere and
                // changes nothing.
                string from = this.Email;
                SetValue(nameof(Email), value);
                string to = this.Email;
                OnPropertyChanged(nameof(Email), from, to);
            }
        }

        /// <summary>
        /// Text fields start empty rather than null, so a new contact doesn't raise change events
        /// when a field is first set to an empty string.
        /// </summary>
        public Contact()
        {
            // The assignments run through the setters in this order, Email first and Notes last.
            // Each one raises a change event only if the stored value differs from the empty
            // string.
            Email = "";
            Mobile = "";
            Telephone = "";
            Name = "";
            Notes = "";
        }

    }
}
