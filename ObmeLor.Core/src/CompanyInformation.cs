/*
 * Holds company details as a persistent entity: name, ABN, telephone, email, a logo link, postal
 * and delivery addresses, invoice and purchase notes and a working-days string. Each scalar string
 * property has a compare-then-notify setter that stores the value and calls OnPropertyChanged with
 * old and new only when the text differs. The logo and both addresses have no setter; each comes
 * from InitializeField with its backing field passed by ref, so callers edit members of the
 * returned object instead of replacing it. The plain fields use EditorSequence numbers 1 to 5, and
 * the addresses, notes and working days use the string-plus-number form.
 */
using ObmeLor.Core;

namespace ObmeLor.Core
{
    [UserTracking(typeof(User))]
    public class CompanyInformation : Entity, IRemotable, IPersistent, ILicense<CoreLicense>
    {
        #region Properties
        
        
        private string _CompanyName;
        [Caption("Name")]
        [EditorSequence(1)]
        [TextBoxEditor]
        public string CompanyName
        {
            get
            {
                return _CompanyName;
            }
            // The != check means that assigning the same name again makes no OnPropertyChanged
            // call.
            set
            {
                if (_CompanyName != value)
                {
                    var _old = CompanyName;
                    _CompanyName = value;
                    var _new = CompanyName;
                    OnPropertyChanged("CompanyName", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// The setter does no format check, so any string, including null or one with spaces, is
        /// stored and reported as given.
        /// </summary>
        private string _ABN;
        [CodeEditor(Editable = Editable.Enabled)]
        [EditorSequence(2)]
        public string ABN
        {
            get
            {
                return _ABN;
            }
            set
            {
                if (_ABN != value)
                {
                    var _old = ABN;
                    _ABN = value;
                    var _new = ABN;
                    OnPropertyChanged("ABN", _old, _new);
                }
            }
        }
        
        
        private string _Telephone;
        [EditorSequence(3)]
        [TextBoxEditor]
        public string Telephone
        {
            get
            {
                return _Telephone;
            }
            set
            {
                if (_Telephone != value)
                {
                    var _old = Telephone;
                    _Telephone = value;
                    var _new = Telephone;
                    OnPropertyChanged("Telephone", _old, _new);
                }
            }
        }
        
        
        private string _Email;
        [EditorSequence(4)]
        [TextBoxEditor]
        public string Email
        {
            get
            {
                return _Email;
            }
            set
            {
                if (_Email != value)
                {
                    var _old = Email;
                    _Email = value;
                    var _new = Email;
                    OnPropertyChanged("Email", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// The backing field is passed by ref so InitializeField can assign it in place. To change
        /// the logo, edit the returned ImageDocumentLink; the property itself cannot be reassigned.
        /// </summary>
        private ImageDocumentLink _Logo;
        [EditorSequence(5)]
        [Caption("Logo")]
        public ImageDocumentLink Logo
        {
            get
            {
                return this.InitializeField(ref _Logo);
            }
        }
        
        
        /// <summary>
        /// AddressEditor gets false here and true on DeliveryAddress; apart from that and the group
        /// name, the two address properties are built identically.
        /// </summary>
        private Address _PostalAddress;
        [EditorSequence("Postal Address", 1)]
        [AddressEditor(false)]
        [Caption("")]
        public Address PostalAddress
        {
            get
            {
                return this.InitializeField(ref _PostalAddress);
            }
        }
        
        
        private Address _DeliveryAddress;
        [EditorSequence("Delivery Address", 1)]
        [AddressEditor(true)]
        [Caption("")]
        public Address DeliveryAddress
        {
            get
            {
                return this.InitializeField(ref _DeliveryAddress);
            }
        }
        
        
        /// <summary>
        /// The setter stores any text unchanged, whatever its length or number of lines.
        /// </summary>
        private string _InvoiceNote;
        [EditorSequence("Invoice Note", 1)]
        [MemoEditor]
        [Caption("")]
        public string InvoiceNote
        {
            get
            {
                return _InvoiceNote;
            }
            set
            {
                if (_InvoiceNote != value)
                {
                    var _old = InvoiceNote;
                    _InvoiceNote = value;
                    var _new = InvoiceNote;
                    OnPropertyChanged("InvoiceNote", _old, _new);
                }
            }
        }
        
        
        private string _PurchaseNote;
        [EditorSequence("Purchase Note", 2)]
        [MemoEditor]
        [Caption("")]
        public string PurchaseNote
        {
            get
            {
                return _PurchaseNote;
            }
            set
            {
                if (_PurchaseNote != value)
                {
                    var _old = PurchaseNote;
                    _PurchaseNote = value;
                    var _new = PurchaseNote;
                    OnPropertyChanged("PurchaseNote", _old, _new);
                }
            }
        }
        
        
        /// <summary>
        /// The setter stores any string without parsing it, so the encoding of the working days is
        /// not checked by this class.
        /// </summary>
        private string _WorkingDays;
        [EditorSequence("Job Working Days", 1)]
        [WorkingDaysEditor]
        [Caption("")]
        public string WorkingDays
        {
            get
            {
                return _WorkingDays;
            }
            set
            {
                if (_WorkingDays != value)
                {
                    var _old = WorkingDays;
                    _WorkingDays = value;
                    var _new = WorkingDays;
                    OnPropertyChanged("WorkingDays", _old, _new);
                }
            }
        }
        
        #endregion
    }
}
