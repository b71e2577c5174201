/*
 * Defines the Customer entity as a set of properties, each backed by a private field that is read
 * through GetValue and written through SetValue, with the field passed by reference. Every setter
 * follows the same order. It compares the incoming value with the raw field and returns early when
 * they are equal. It then reads the old value through the getter, calls SetValue, and raises
 * OnPropertyChanged with the old value and a fresh read of the getter. A static constructor
 * registers linked paths and default columns once for the type.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Customer uses Job as its UserTracking type. Besides Entity, the class declares eleven
    /// interfaces, among them the non-generic IPostableFragment and typed versions for Invoice and
    /// Receipt, so it must implement each of those contracts.
    /// </summary>
    [UserTracking(typeof(Job))]
    public class Customer : Entity, IPersistent, IRemotable, ISchedulable, ILicense<ProjectManagementLicense>, IExportable, IImportable, IMergeable, IPostable, IPostableFragment, IPostableFragment<Invoice>, IPostableFragment<Receipt>
    {
        /// <summary>
        /// Backing field for Code. In this class it is touched directly only by the early-return
        /// check and by the ref arguments to GetValue and SetValue. Other writes have to go through
        /// the property to raise the change event.
        /// </summary>
        private string _Code;
        /// <summary>
        /// Code is first in the unnamed editor sequence and uses UniqueCodeEditor with
        /// Visible.Default and Editable.Enabled.
        /// </summary>
        [EditorSequence(1), UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        public string Code
        {
            get
            {
                return GetValue<string>(typeof(string), ref _Code, "Code");
            }
            set
            {
                // Ordinal comparison is case-sensitive and ignores culture, so changing "abc" to
                // "ABC" passes this check and raises a change. Assigning null over null returns
                // early, because String.Equals treats two nulls as equal.
                if (String.Equals(_Code, value, StringComparison.Ordinal))
                    return;
                // The old value is read through the getter, not the field, so it is whatever
                // GetValue reports at this point. It is held as object because OnPropertyChanged
                // receives the values untyped.
                object OldValue = this.Code;
                SetValue<string>(typeof(string), ref _Code, "Code", value);
                // Reading this.Code again after SetValue means listeners get the value the getter
                // now reports, not the raw argument. Moving this call above SetValue would report
                // the old value twice.
                OnPropertyChanged("Code", OldValue, this.Code);
            }
        }

        private string _Name;
        [EditorSequence(2)]
        public string Name
        {
            get
            {
                return GetValue<string>(typeof(string), ref _Name, "Name");
            }
            set
            {
                if (String.Equals(_Name, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.Name;
                SetValue<string>(typeof(string), ref _Name, "Name", value);
                OnPropertyChanged("Name", OldValue, this.Name);
            }
        }

        private string _ABN;
        [EditorSequence(3)]
        public string ABN
        {
            get
            {
                return GetValue<string>(typeof(string), ref _ABN, "ABN");
            }
            set
            {
                if (String.Equals(_ABN, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.ABN;
                SetValue<string>(typeof(string), ref _ABN, "ABN", value);
                OnPropertyChanged("ABN", OldValue, this.ABN);
            }
        }

        private Address _Delivery;
        [EditorSequence(4), Caption("Delivery")]
        public Address Delivery
        {
            get
            {
                return GetValue<Address>(typeof(Address), ref _Delivery, "Delivery");
            }
            set
            {
                // The static object.Equals returns true for the same reference or for two nulls,
                // and otherwise calls Address's instance Equals. Reassigning the same Address
                // instance therefore raises no event.
                if (Equals(_Delivery, value))
                    return;
                object OldValue = this.Delivery;
                SetValue<Address>(typeof(Address), ref _Delivery, "Delivery", value);
                OnPropertyChanged("Delivery", OldValue, this.Delivery);
            }
        }

        private string _Contact;
        /// <summary>
        /// Contact is marked Obsolete with the error flag false, so code that still uses it
        /// compiles with a warning rather than an error. Its editor is hidden and not editable, and
        /// the message points to DefaultContact.
        /// </summary>
        [TextBoxEditor(Visible = Visible.Hidden, Editable = Editable.Hidden), Obsolete("Replaced with DefaultContact", false)]
        public string Contact
        {
            get
            {
                return GetValue<string>(typeof(string), ref _Contact, "Contact");
            }
            set
            {
                if (String.Equals(_Contact, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.Contact;
                SetValue<string>(typeof(string), ref _Contact, "Contact", value);
                OnPropertyChanged("Contact", OldValue, this.Contact);
            }
        }

        private ContactLink _DefaultContact;
        [EditorSequence(5)]
        public ContactLink DefaultContact
        {
            get
            {
                return GetValue<ContactLink>(typeof(ContactLink), ref _DefaultContact, "DefaultContact");
            }
            set
            {
                if (Equals(_DefaultContact, value))
                    return;
                object OldValue = this.DefaultContact;
                SetValue<ContactLink>(typeof(ContactLink), ref _DefaultContact, "DefaultContact", value);
                OnPropertyChanged("DefaultContact", OldValue, this.DefaultContact);
            }
        }

        private string _Email;
        [EditorSequence(6), TextBoxEditor]
        public string Email
        {
            get
            {
                return GetValue<string>(typeof(string), ref _Email, "Email");
            }
            set
            {
                if (String.Equals(_Email, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.Email;
                SetValue<string>(typeof(string), ref _Email, "Email", value);
                OnPropertyChanged("Email", OldValue, this.Email);
            }
        }

        private CustomerStatusLink _CustomerStatus;
        [EditorSequence(7)]
        public CustomerStatusLink CustomerStatus
        {
            get
            {
                return GetValue<CustomerStatusLink>(typeof(CustomerStatusLink), ref _CustomerStatus, "CustomerStatus");
            }
            set
            {
                if (Equals(_CustomerStatus, value))
                    return;
                object OldValue = this.CustomerStatus;
                SetValue<CustomerStatusLink>(typeof(CustomerStatusLink), ref _CustomerStatus, "CustomerStatus", value);
                OnPropertyChanged("CustomerStatus", OldValue, this.CustomerStatus);
            }
        }
        /// <summary>
        /// Account is first in the "Accounts" sequence and is captioned "Bill To". The static
        /// constructor registers paths from Account.Terms and Account.GLCode onto this class's
        /// Terms and GLCode.
        /// </summary>
        private AccountLink _Account;
        [EditorSequence("Accounts", 1), Caption("Bill To")]
        public AccountLink Account
        {
            get
            {

                return GetValue<AccountLink>(typeof(AccountLink), ref _Account, "Account");
            }
            set
            {
                if (Equals(_Account, value))
                    return;
                object OldValue = this.Account;
                SetValue<AccountLink>(typeof(AccountLink), ref _Account, "Account", value);
                OnPropertyChanged("Account", OldValue, this.Account);
            }
        }

        private Address _Postal;
        [EditorSequence("Accounts", 2), Caption("Address")]
        public Address Postal
        {
            get
            {
                return GetValue<Address>(typeof(Address), ref _Postal, "Postal");
            }
            set
            {
                if (Equals(_Postal, value))
                    return;
                object OldValue = this.Postal;
                SetValue<Address>(typeof(Address), ref _Postal, "Postal", value);
                OnPropertyChanged("Postal", OldValue, this.Postal);
            }
        }

        private int _Sites;
        /// <summary>
        /// Sites carries an Aggregate attribute naming CustomerSites, and its IntegerEditor is set
        /// to Editable.Disabled with a Sum summary. The setter itself still accepts any integer
        /// assigned in code.
        /// </summary>
        [EditorSequence("Accounts", 3), Aggregate(typeof(CustomerSites)), IntegerEditor(Editable = Editable.Disabled, Summary = Summary.Sum), Caption("# Sites")]
        public int Sites
        {
            get
            {
                return GetValue<int>(typeof(int), ref _Sites, "Sites");
            }
            set
            {
                if (_Sites == value)
                    return;
                object OldValue = this.Sites;
                SetValue<int>(typeof(int), ref _Sites, "Sites", value);
                OnPropertyChanged("Sites", OldValue, this.Sites);
            }
        }

        private PaymentTermsLink _Terms;
        [EditorSequence("Accounts", 4), LookupDefinition(typeof(AccountsReceivablePaymentTermsLookup<Customer>))]
        public PaymentTermsLink Terms
        {
            get
            {
                return GetValue<PaymentTermsLink>(typeof(PaymentTermsLink), ref _Terms, "Terms");
            }
            set
            {
                if (Equals(_Terms, value))
                    return;
                object OldValue = this.Terms;
                SetValue<PaymentTermsLink>(typeof(PaymentTermsLink), ref _Terms, "Terms", value);
                OnPropertyChanged("Terms", OldValue, this.Terms);
            }
        }

        private SalesGLCodeLink _GLCode;
        [EditorSequence("Accounts", 5)]
        public SalesGLCodeLink GLCode
        {
            get
            {
                return GetValue<SalesGLCodeLink>(typeof(SalesGLCodeLink), ref _GLCode, "GLCode");
            }
            set
            {
                if (Equals(_GLCode, value))
                    return;
                object OldValue = this.GLCode;
                SetValue<SalesGLCodeLink>(typeof(SalesGLCodeLink), ref _GLCode, "GLCode", value);
                OnPropertyChanged("GLCode", OldValue, this.GLCode);
            }
        }

        private double _TotalSales;
        [EditorSequence("Accounts", 5), Aggregate(typeof(CustomerSales)), CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double TotalSales
        {
            get
            {
                return GetValue<double>(typeof(double), ref _TotalSales, "TotalSales");
            }
            set
            {
                // Plain == on double means 0.0 and -0.0 compare equal and return early. NaN never
                // equals itself, so assigning NaN to a field that already holds NaN still calls
                // SetValue and raises a change.
                if (_TotalSales == value)
                    return;
                object OldValue = this.TotalSales;
                SetValue<double>(typeof(double), ref _TotalSales, "TotalSales", value);
                OnPropertyChanged("TotalSales", OldValue, this.TotalSales);
            }
        }

        private double _TotalReceipts;
        [EditorSequence("Accounts", 6), Aggregate(typeof(CustomerReceipts)), CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        public double TotalReceipts
        {
            get
            {
                return GetValue<double>(typeof(double), ref _TotalReceipts, "TotalReceipts");
            }
            set
            {
                if (_TotalReceipts == value)
                    return;
                object OldValue = this.TotalReceipts;
                SetValue<double>(typeof(double), ref _TotalReceipts, "TotalReceipts", value);
                OnPropertyChanged("TotalReceipts", OldValue, this.TotalReceipts);
            }
        }

        private double _Balance;
        /// <summary>
        /// Balance carries a Formula attribute naming CustomerBalance rather than an Aggregate. Its
        /// currency editor is Disabled, where TotalSales and TotalReceipts use Hidden.
        /// </summary>
        [EditorSequence("Accounts", 7), Formula(typeof(CustomerBalance)), CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        public double Balance
        {
            get
            {
                return GetValue<double>(typeof(double), ref _Balance, "Balance");
            }
            set
            {
                if (_Balance == value)
                    return;
                object OldValue = this.Balance;
                SetValue<double>(typeof(double), ref _Balance, "Balance", value);
                OnPropertyChanged("Balance", OldValue, this.Balance);
            }
        }

        private double _Markup;
        [EditorSequence("Accounts", 8), DoubleEditor]
        public double Markup
        {
            get
            {
                return GetValue<double>(typeof(double), ref _Markup, "Markup");
            }
            set
            {
                if (_Markup == value)
                    return;
                object OldValue = this.Markup;
                SetValue<double>(typeof(double), ref _Markup, "Markup", value);
                OnPropertyChanged("Markup", OldValue, this.Markup);
            }
        }


        private int _ActiveSchedules;
        /// <summary>
        /// ActiveSchedules has a NullEditor and a ComplexFormula attribute naming
        /// ActiveSchedulesFormula closed over Customer.
        /// </summary>
        [NullEditor, ComplexFormula(typeof(ActiveSchedulesFormula<Customer>))]
        public int ActiveSchedules
        {
            get
            {
                return GetValue<int>(typeof(int), ref _ActiveSchedules, "ActiveSchedules");
            }
            set
            {
                if (_ActiveSchedules == value)
                    return;
                object OldValue = this.ActiveSchedules;
                SetValue<int>(typeof(int), ref _ActiveSchedules, "ActiveSchedules", value);
                OnPropertyChanged("ActiveSchedules", OldValue, this.ActiveSchedules);
            }
        }

        private DateTime _Posted;
        [NullEditor]
        public DateTime Posted
        {
            get
            {
                return GetValue<DateTime>(typeof(DateTime), ref _Posted, "Posted");
            }
            set
            {
                // DateTime.Equals compares ticks only. A value that differs just in Kind, such as
                // Utc versus Local with the same ticks, is treated as unchanged and raises no
                // event.
                if (DateTime.Equals(_Posted, value))
                    return;
                object OldValue = this.Posted;
                SetValue<DateTime>(typeof(DateTime), ref _Posted, "Posted", value);
                OnPropertyChanged("Posted", OldValue, this.Posted);
            }
        }

        private PostedStatus _PostedStatus;
        /// <summary>
        /// PostedStatus is the only property here marked RequiredColumn. Like Posted, PostedNote
        /// and PostedReference, it has a NullEditor.
        /// </summary>
        [NullEditor, RequiredColumn]
        public PostedStatus PostedStatus
        {
            get
            {
                return GetValue<PostedStatus>(typeof(PostedStatus), ref _PostedStatus, "PostedStatus");
            }
            set
            {
                // Enum == compares the underlying numeric values.
                if (_PostedStatus == value)
                    return;
                object OldValue = this.PostedStatus;
                SetValue<PostedStatus>(typeof(PostedStatus), ref _PostedStatus, "PostedStatus", value);
                OnPropertyChanged("PostedStatus", OldValue, this.PostedStatus);
            }
        }

        private string _PostedNote;
        [NullEditor]
        public string PostedNote
        {
            get
            {
                return GetValue<string>(typeof(string), ref _PostedNote, "PostedNote");
            }
            set
            {
                if (String.Equals(_PostedNote, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.PostedNote;
                SetValue<string>(typeof(string), ref _PostedNote, "PostedNote", value);
                OnPropertyChanged("PostedNote", OldValue, this.PostedNote);
            }
        }

        private string _PostedReference;
        [NullEditor]
        public string PostedReference
        {
            get
            {
                return GetValue<string>(typeof(string), ref _PostedReference, "PostedReference");
            }
            set
            {
                if (String.Equals(_PostedReference, value, StringComparison.Ordinal))
                    return;
                object OldValue = this.PostedReference;
                SetValue<string>(typeof(string), ref _PostedReference, "PostedReference", value);
                OnPropertyChanged("PostedReference", OldValue, this.PostedReference);
            }
        }

        /// <summary>
        /// Returns Name as the getter reports it, so a customer whose Name is null yields null
        /// here. It does not fall back to Code.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A static constructor runs once per type, before the first instance is created or a
        /// static member is used. These registrations are therefore in place before any Customer is
        /// handled.
        /// </summary>
        static Customer()
        {
            // Each Register call takes three paths: the link on Customer (Account.Terms), a member
            // of that link (ID here), and the matching member on Customer's own Terms. The last
            // generic argument is that member's type: Guid for ID and string for Code, Description
            // and Calculation.
            LinkedProperties.Register<Customer, PaymentTermsLink, Guid>(x => x.Account.Terms, x => x.ID, x => x.Terms.ID);
            LinkedProperties.Register<Customer, PaymentTermsLink, string>(x => x.Account.Terms, x => x.Code, x => x.Terms.Code);
            LinkedProperties.Register<Customer, PaymentTermsLink, string>(x => x.Account.Terms, x => x.Description, x => x.Terms.Description);
            LinkedProperties.Register<Customer, PaymentTermsLink, string>(x => x.Account.Terms, x => x.Calculation, x => x.Terms.Calculation);

            // For GLCode only the ID path is registered, against four members for Terms.
            LinkedProperties.Register<Customer, SalesGLCodeLink, Guid>(x => x.Account.GLCode, x => x.ID, x => x.GLCode.ID);

            // Default columns are added in the order Code, Name, Delivery.Street, Delivery.City.
            // The last two reach into the Delivery Address.
            DefaultColumns.Add<Customer>(x => x.Code);
            DefaultColumns.Add<Customer>(x => x.Name);
            DefaultColumns.Add<Customer>(x => x.Delivery.Street);
            DefaultColumns.Add<Customer>(x => x.Delivery.City);

        }
    }
}
