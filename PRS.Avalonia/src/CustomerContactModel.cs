/*
 * Loads the records that link a customer to a contact. Each shell carries both IDs plus the
 * contact's name, mobile and email. Those three values are read through the Contact link rather
 * than from the link record itself.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class CustomerContactModel : CoreRepository<CustomerContactModel, CustomerContactShell, CustomerContact>
    {
        public CustomerContactModel(IModelHost host, Func<Filter<CustomerContact>> filter) : base(host, filter)
        {
        }
    }
    
    public class CustomerContactShell : Shell<CustomerContactModel, CustomerContact>
    {
        public Guid CustomerID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        public Guid ContactID
        {
            get => Get<Guid>();
            set => Set(value);
        }

        public string Name
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Mobile
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Email
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// The IDs come from the Customer and Contact links. Name, Mobile and Email all reach
        /// through x.Contact, so they reflect the linked contact, although the shell still gives
        /// them setters.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<CustomerContactModel, CustomerContact> columns)
        {
            columns
                .Map(nameof(CustomerID), x => x.Customer.ID)
                .Map(nameof(ContactID), x => x.Contact.ID)
                .Map(nameof(Mobile), x => x.Contact.Mobile)
                .Map(nameof(Email), x => x.Contact.Email)
                .Map(nameof(Name), x => x.Contact.Name);
        }
    }
}
