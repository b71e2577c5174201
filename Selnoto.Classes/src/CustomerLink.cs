/*
 * Defines how customers are looked up and how a customer is embedded as a link in other records.
 * CustomerLookups supplies the lookup's columns, filter and sort order. CustomerLink copies
 * selected customer fields and carries links to a default contact, an account, payment terms and a
 * sales GL code, plus a delivery address. Both classes are tied to Customer through their generic
 * base types, and the link's properties go through the inherited GetValue and SetValue helpers
 * instead of touching their fields directly.
 */
using System;
using System.Linq.Expressions;

#nullable enable

using ObmeLor.Core;

namespace Selnoto.Classes
{

    public class CustomerLookups : EntityLookup<Customer>
    {
        public override Columns<Customer> DefineColumns()
        {
            // Starts from an empty column set and adds only ID, Code and Name, so those three are
            // the lookup's columns.
            return ObmeLor.Core.Columns.None<Customer>()
                .Add(
                    x => x.ID,
                    x => x.Code,
                    x => x.Name
                );
        }
        
        public override Filter<Customer>? DefineFilter()
        {
            // Returns null, so this lookup defines no filter.
            return null;
        }

        public override SortOrder<Customer> DefineSortOrder()
        {
            // Rows are ordered by Code, ascending.
            return new SortOrder<Customer>(x => x.Code, SortDirection.Ascending);
        }
    }

    public class CustomerLink : EntityLink<Customer>
    {
        
        private Guid _id;

        [CodePopupEditor(typeof(Customer))]
        public override Guid ID
        {
            get => GetValue<Guid>(ref _id);
            set => SetValue(ref _id, value);
        }
        
        
        private string _code;

        [CodeEditor(Visible = Visible.Default)]
        public string Code
        {
            get => GetValue<string>(ref _code);
            set => SetValue(ref _code, value);
        }

        private string _name;

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public string Name
        {
            get => GetValue<string>(ref _name);
            set => SetValue(ref _name, value);
        }

        private string _contact;

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public string Contact
        {
            get => GetValue<string>(ref _contact);
            set => SetValue(ref _contact, value);
        }

        private ContactLink? _defaultContact;
        /// <summary>
        /// DefaultContact carries no editor attribute, unlike the other properties of this link.
        /// </summary>
        public ContactLink? DefaultContact
        {
            get => GetValue(ref _defaultContact);
            set => SetValue(ref _defaultContact, value);
        }

        private string _email;

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Optional)]
        public string Email
        {
            get => GetValue<string>(ref _email);
            set => SetValue(ref _email, value);
        }

        private AccountLink? _account;

        [NullEditor]
        public AccountLink? Account
        {
            get => GetValue(ref _account);
            set => SetValue(ref _account, value);
        }


        private Address? _delivery;

        [NullEditor]
        public Address? Delivery
        {
            get => GetValue(ref _delivery);
            set => SetValue(ref _delivery, value);
        }

        private PaymentTermsLink? _terms;

        /// <summary>
        /// Terms and GLCode repeat the attributes used on AccountLink. A customer link and the
        /// account link nested inside it therefore each hold their own terms and GL code.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public PaymentTermsLink? Terms
        {
            get => GetValue(ref _terms);
            set => SetValue(ref _terms, value);
        }
        
        private SalesGLCodeLink? _glCode;

        [NullEditor]
        [RequiredColumn]
        public SalesGLCodeLink? GLCode
        {
            get => GetValue(ref _glCode);
            set => SetValue(ref _glCode, value);
        }
        
        /// <summary>
        /// Markup starts at zero, which is also what a double field holds by default.
        /// </summary>
        private double _markup = 0;
        
        public double Markup
        {
            get => GetValue<double>(ref _markup);
            set => SetValue(ref _markup, value);
        }
    }
}
