/*
 * Loads Contact records into shells that expose name, email and mobile as editable values. The
 * contact's nested Address is flattened into separate Street, City, State and PostCode properties,
 * and these four are read-only. No filename callback is passed to the base repository.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;

namespace PRS.Avalonia
{
    public class ContactModel : CoreRepository<ContactModel, ContactShell, Contact>
    {
        public ContactModel(IModelHost host, Func<Filter<Contact>> filter) : base(host, filter)
        {
        }
    }
    
    public class ContactShell : Shell<ContactModel, Contact>
    {
        public string Name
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
        /// Street, City, State and PostCode have only getters, so address changes cannot be made
        /// through this shell even though the values are loaded.
        /// </summary>
        public string Street
        {
            get => Get<string>();
        }

        public string City
        {
            get => Get<string>();
        }

        public string State
        {
            get => Get<string>();
        }

        public string PostCode
        {
            get => Get<string>();
        }

        public string Mobile
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// The four address columns read through x.Address, while Name, Mobile and Email map
        /// directly onto the contact.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<ContactModel, Contact> columns)
        {
            columns
                .Map(nameof(Name), x => x.Name)
                .Map(nameof(Street), x => x.Address.Street)
                .Map(nameof(City), x => x.Address.City)
                .Map(nameof(State), x => x.Address.State)
                .Map(nameof(PostCode), x => x.Address.PostCode)
                .Map(nameof(Mobile), x => x.Mobile)
                .Map(nameof(Email), x => x.Email);
        }
    }
}
