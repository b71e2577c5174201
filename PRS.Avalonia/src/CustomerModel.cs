/*
 * Loads Customer records into shells that expose the ID, name, code and email. It also exposes two
 * parallel address sets: a delivery address and a postal address. ConfigureColumns decides which
 * entity address each property reads, and the property names alone do not show that split.
 */
using System;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Core;
using PRSClasses;

namespace PRS.Avalonia
{
    public class CustomerModel : CoreRepository<CustomerModel, CustomerShell, Customer>
    {
        public CustomerModel(IModelHost host, Func<Filter<Customer>> filter) : base(host, filter)
        {
        }
    }
    
    public class CustomerShell : Shell<CustomerModel, Customer>
    {
        /// <summary>
        /// Unlike most shells here, the record's ID is mapped as an ordinary column and has a
        /// setter.
        /// </summary>
        public Guid ID
        {
            get => Get<Guid>();
            set => Set(value);
        }
        
        public string Name
        {
            get => Get<string>();
            set => Set(value);
        }

        public string Code
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// The four Postal-prefixed properties map onto the customer's Postal address.
        /// </summary>
        public string PostalAddress
        {
            get => Get<string>();
            set => Set(value);
        }

        public string PostalCity
        {
            get => Get<string>();
            set => Set(value);
        }

        public string PostalState
        {
            get => Get<string>();
            set => Set(value);
        }

        public string PostalPostCode
        {
            get => Get<string>();
            set => Set(value);
        }

        /// <summary>
        /// StreetAddress, City, State and PostCode have no prefix but map onto the Delivery
        /// address, not the postal one.
        /// </summary>
        public string StreetAddress
        {
            get => Get<string>();
            set => Set(value);
        }

        public string City
        {
            get => Get<string>();
            set => Set(value);
        }

        public string State
        {
            get => Get<string>();
            set => Set(value);
        }

        public string PostCode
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
        /// Street-level fields are named differently on the two sides: StreetAddress is the
        /// delivery street and PostalAddress is the postal street.
        /// </summary>
        protected override void ConfigureColumns(ShellColumns<CustomerModel, Customer> columns)
        {
            columns
                .Map(nameof(ID), x => x.ID)
                .Map(nameof(Name), x => x.Name)
                .Map(nameof(Code), x => x.Code)
                .Map(nameof(StreetAddress), x => x.Delivery.Street)
                .Map(nameof(City), x => x.Delivery.City)
                .Map(nameof(State), x => x.Delivery.State)
                .Map(nameof(PostCode), x => x.Delivery.PostCode)
                .Map(nameof(PostalAddress), x => x.Postal.Street)
                .Map(nameof(PostalCity), x => x.Postal.City)
                .Map(nameof(PostalState), x => x.Postal.State)
                .Map(nameof(PostalPostCode), x => x.Postal.PostCode)
                .Map(nameof(Email), x => x.Email);
        }
    }
}
