/*
 * Holds an account's ID, code and name, as a link typed to Customer, along with its payment terms
 * and sales GL code. Every property keeps its value in a private backing field that is read and
 * written only through the inherited GetValue and SetValue helpers, passed by reference.
 */
using System;

#nullable enable

using ObmeLor.Core;

namespace Selnoto.Classes
{
    
    public class AccountLink : EntityLink<Customer>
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
        
        private PaymentTermsLink? _terms;

        /// <summary>
        /// Terms and GLCode are nullable links. Both are marked NullEditor and RequiredColumn, the
        /// same pair CustomerLink uses.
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
    }
}
