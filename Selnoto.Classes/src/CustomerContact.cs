/*
 * Defines a many-to-many row that joins one customer to one contact and records a contact type for
 * that pairing. Each property writes through SetValue and raises OnPropertyChanged with the old
 * and new values, but only when the value differs. View, edit and delete rights come from Contact,
 * and delete uses the edit check.
 */
using System;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Contact>), CanEdit = typeof(CanEdit<Contact>), CanDelete = typeof(CanEdit<Contact>))]
    [UserTracking(typeof(Contact))]
    public class CustomerContact : Entity, IRemotable, IPersistent, IManyToMany<Customer, Contact>, ILicense<CoreLicense>
    {
        /// <summary>
        /// Customer and Contact both carry the SetNull delete action; Type has no relationship
        /// attribute.
        /// </summary>
        [EntityRelationship(DeleteAction.SetNull)]
        public CustomerLink Customer
        {
            get { return GetValue<CustomerLink>(nameof(Customer)); }
            set
            {
                if (Equals(Customer, value)) return;
                // The previous value must be read before SetValue overwrites it, so the change
                // event can report both values.
                var from = Customer;
                SetValue(nameof(Customer), value);
                OnPropertyChanged(nameof(Customer), from, Customer);
            }
        }

        [EntityRelationship(DeleteAction.SetNull)]
        public ContactLink Contact
        {
            get { return GetValue<ContactLink>(nameof(Contact)); }
            set
            {
                if (Equals(Contact, value)) return;
                var from = Contact;
                SetValue(nameof(Contact), value);
                OnPropertyChanged(nameof(Contact), from, Contact);
            }
        }

        public ContactTypeLink Type
        {
            get { return GetValue<ContactTypeLink>(nameof(Type)); }
            set
            {
                if (Equals(Type, value)) return;
                var from = Type;
                SetValue(nameof(Type), value);
                OnPropertyChanged(nameof(Type), from, Type);
            }
        }
    }
}
