/*
 * Defines a link to a contact that carries copies of the contact's name, address, telephone,
 * mobile and email next to the chosen ID. The ID is picked through a lookup over Contact records.
 * The copied fields are disabled, so in the editor they only display values. Because the link
 * implements IContact, the same fields can be read from it as from a Contact. Each setter skips
 * equal values, stores the new one, then reports the old and new values.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Reference to a contact; it also implements IContact so code can read the copied details
    /// without loading the contact.
    /// </summary>
    public class ContactLink : EntityLink<Contact>, IContact
    {
        [LookupEditor(typeof(Contact))]
        public override Guid ID
        {
            // Returns the ID from the value store; the setter below reads it back after storing,
            // so the event carries the stored value.
            get
            {
                return GetValue<Guid>(nameof(ID));
            }
            set
            {
                // Choosing the same contact again compares equal as a Guid and so raises no event.
                if (ID == value) return;
                Guid from = ID;
                SetValue(nameof(ID), value);
                Guid to = ID;
                OnPropertyChanged(nameof(ID), from, to);
            }
        }
        /// <summary>
        /// Address, Telephone, Mobile and Email are copies from the linked contact, so they are
        /// read-only and hidden.
        /// </summary>
        [TextBoxEditor(Visible=Visible.Hidden, Editable=Editable.Disabled)]
        public Address Address
        {
            get { return GetValue<Address>(nameof(Address)); }
            set
            {
                // The static Equals handles null on either side, so clearing an address that is
                // already null returns early, while replacing a null address with a value goes on
                // to store it.
                if (Equals(Address, value)) return;
                // @from is the verbatim form of the name from; it is the same local passed to the
                // event call below.
                var @from = Address;
                SetValue(nameof(Address), value);
                OnPropertyChanged(nameof(Address), from, Address);
            }
        }
        /// <summary>
        /// Name is the only copied field shown by default, so the link shows who it refers to.
        /// </summary>
        [TextBoxEditor(Visible=Visible.Default, Editable=Editable.Disabled)]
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
        [TextBoxEditor(Visible=Visible.Hidden, Editable=Editable.Disabled)]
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

        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Disabled)]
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

        [TextBoxEditor(Visible=Visible.Hidden, Editable=Editable.Disabled)]
        public string Email
        {
            get { return GetValue<string>(nameof(Email)); }
            set
            {
                if (Email == value) return;
                string from = this.Email;
                SetValue(nameof(Email), value);
                string to = this.Email;
                OnPropertyChanged(nameof(Email), from, to);
            }
        }
    }
}
