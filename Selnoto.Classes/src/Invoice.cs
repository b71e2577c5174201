/*
 * Defines an accounts-receivable invoice record whose fields are read and written through the base
 * entity's GetValue/SetValue and announced with before/after change notifications. Most money
 * totals are derived: formula generators sum the invoice's lines and receipts, matched on their
 * Invoice.ID, and subtract to get ex-tax and balance. While the record is edited,
 * DoPropertyChanged keeps Balance and DueDate current, using the same subtraction as the balance
 * formula and a payment-terms expression evaluated against the invoice date. A static constructor
 * links the customer's payment terms and GL code into the invoice's own Terms and SellGL, and the
 * auto-increment members name Number as the numbering field.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

using ObmeLor.Core;
using ObmeLor.Integration;

#pragma warning disable

namespace Selnoto.Classes
{
    /// <summary>
    /// The interfaces tie the record into the framework's remoting, persistence, numbering,
    /// licensing, export and posting support; the members at the end of the class supply the
    /// numbering contract.
    /// </summary>
    [UserTracking("Accounts Receivable")]
    public class Invoice : Entity, IRemotable, IPersistent, INumericAutoIncrement<Invoice>, ILicense<AccountsReceivableLicense>, IExportable, IPostable, IPostableFragment

    {
        #region Private Fields

        /// <summary>
        /// Backing fields are only touched through GetValue/SetValue in the properties, except in
        /// the constructor, which writes three of them directly.
        /// </summary>
        private int _number;
        private DateTime _date;
        private string _description;
        private JobLink _job;
        private CustomerLink _customer;
        private double _claimed;
        private double _retained;
        private double _exTax;
        private double _tax;
        private double _incTax;
        private double _amountPaid;
        private double _balance;
        private PaymentTermsLink _terms;
        private DateTime _dueDate;
        private SalesGLCodeLink _sellGL;
        private PostedStatus _postedStatus;
        private DateTime _posted;
        private string _postedNote;
        private string _postedReference;
        private DateTime _emailedDate;
        private string _emailTo;
        private InvoiceType _type;
        private InvoiceStatusLink _status;
        private DateTime _periodStart;
        private DateTime _periodEnd;
        private string _notes;
        private DateTime _approvedDate;
        private double _totalClaimed;

        #endregion

        /// <summary>
        /// EditorSequence values order the fields in generated editors; Number is visible and
        /// editable only at system level because the auto-increment members fill it.
        /// </summary>
        [EditorSequence(1)]
        [IntegerEditor(Visible=Visible.System, Editable=Editable.System)]
        public int Number
        {
            get { return GetValue(ref _number, nameof(Number)); }
            set
            {
                // Every setter returns early when the new value equals the backing field, so
                // assigning the same value raises no change notification and runs none of the
                // recalculation in DoPropertyChanged.
                if (_number == value) { return; }
                
                
                // The before and after values are read through the getter rather than the field,
                // so the notification carries whatever GetValue reports on each side of SetValue.
                var preValue = Number;
                SetValue(ref _number, nameof(Number), value);
                var postValue = Number;
                
                OnPropertyChanged(nameof(Number), preValue, postValue);
            }
        }

        [EditorSequence(2)]
        [DateEditor(Visible=Visible.System, TodayVisible=true)]
        public DateTime Date
        {
            get { return GetValue(ref _date, nameof(Date)); }
            set
            {
                // DateTime.Equals compares ticks, so two dates with the same instant but a
                // different Kind count as equal and are not written.
                if (DateTime.Equals(_date, value)) { return; }
                
                
                var preValue = Date;
                SetValue(ref _date, nameof(Date), value);
                var postValue = Date;
                
                OnPropertyChanged(nameof(Date), preValue, postValue);
            }
        }

        [EditorSequence(3)]
        [MemoEditor(Visible=Visible.System)]
        public string Description
        {
            get { return GetValue(ref _description, nameof(Description)); }
            set
            {
                // The ordinal comparison means a change in letter case alone still counts as a
                // change and is stored.
                if (string.Equals(_description, value, StringComparison.Ordinal)) { return; }
                
                
                var preValue = Description;
                SetValue(ref _description, nameof(Description), value);
                var postValue = Description;
                
                OnPropertyChanged(nameof(Description), preValue, postValue);
            }
        }

        [EditorSequence(4)]
        public JobLink Job
        {
            get { return GetValue(ref _job, nameof(Job)); }
            set
            {
                // Link properties compare with object Equals, so the result depends on how the
                // link type defines equality.
                if (Equals(_job, value)) { return; }
                
                
                // Both the obsolete JobLink alias and Job are captured before and after the write,
                // so listeners bound to either name see the change; the alias is announced first.
                var preValueLink = JobLink;
                var preValue = Job;
                SetValue(ref _job, nameof(Job), value);
                var postValueLink = JobLink;
                var postValue = Job;
                
                OnPropertyChanged(nameof(JobLink), preValueLink, postValueLink);
                
                OnPropertyChanged(nameof(Job), preValue, postValue);
            }
        }

        [Obsolete("Replaced by Job")]
        [ObsoleteProperty(nameof(Job))]
        public JobLink JobLink
        {
            // The alias reads straight through to Job and has no backing field of its own.
            get { return Job; }
            set
            {
                if (Equals(JobLink, value)) { return; }
                
                
                var preValue = JobLink;
                var postValue = JobLink;
                
                OnPropertyChanged(nameof(JobLink), preValue, postValue);
            }
        }

        [EditorSequence(5)]
        [RequiredColumn]
        public CustomerLink Customer
        {
            get { return GetValue(ref _customer, nameof(Customer)); }
            set
            {
                if (Equals(_customer, value)) { return; }
                
                
                // As with Job, a Customer write announces the obsolete CustomerLink name before
                // Customer itself.
                var preValueLink = CustomerLink;
                var preValue = Customer;
                SetValue(ref _customer, nameof(Customer), value);
                var postValueLink = CustomerLink;
                var postValue = Customer;
                
                OnPropertyChanged(nameof(CustomerLink), preValueLink, postValueLink);
                
                OnPropertyChanged(nameof(Customer), preValue, postValue);
            }
        }

        [Obsolete("Replaced by Customer")]
        [ObsoleteProperty(nameof(Customer))]
        public CustomerLink CustomerLink
        {
            get { return Customer; }
            set
            {
                if (Equals(CustomerLink, value)) { return; }
                
                
                var preValue = CustomerLink;
                var postValue = CustomerLink;
                
                OnPropertyChanged(nameof(CustomerLink), preValue, postValue);
            }
        }

        /// <summary>
        /// Locked because ClaimedFormula computes it; Summary.Sum makes grid summaries total the
        /// column.
        /// </summary>
        [EditorSequence(6)]
        [CurrencyEditor(Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(ClaimedFormula))]
        public double Claimed
        {
            get { return GetValue(ref _claimed, nameof(Claimed)); }
            set
            {
                if (_claimed == value) { return; }
                
                
                var preValue = Claimed;
                SetValue(ref _claimed, nameof(Claimed), value);
                var postValue = Claimed;
                
                OnPropertyChanged(nameof(Claimed), preValue, postValue);
            }
        }

        /// <summary>
        /// Retained is the one editable money field, and it feeds ExTaxFormula, which subtracts it
        /// from Claimed.
        /// </summary>
        [EditorSequence(7)]
        [CurrencyEditor(Summary=Summary.Sum)]
        public double Retained
        {
            get { return GetValue(ref _retained, nameof(Retained)); }
            set
            {
                if (_retained == value) { return; }
                
                
                var preValue = Retained;
                SetValue(ref _retained, nameof(Retained), value);
                var postValue = Retained;
                
                OnPropertyChanged(nameof(Retained), preValue, postValue);
            }
        }

        [EditorSequence(8)]
        [CurrencyEditor(Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(ExTaxFormula))]
        public double ExTax
        {
            get { return GetValue(ref _exTax, nameof(ExTax)); }
            set
            {
                if (_exTax == value) { return; }
                
                
                var preValue = ExTax;
                SetValue(ref _exTax, nameof(ExTax), value);
                var postValue = ExTax;
                
                OnPropertyChanged(nameof(ExTax), preValue, postValue);
            }
        }

        [EditorSequence(9)]
        [CurrencyEditor(Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(TaxFormula))]
        public double Tax
        {
            get { return GetValue(ref _tax, nameof(Tax)); }
            set
            {
                if (_tax == value) { return; }
                
                
                var preValue = Tax;
                SetValue(ref _tax, nameof(Tax), value);
                var postValue = Tax;
                
                OnPropertyChanged(nameof(Tax), preValue, postValue);
            }
        }

        /// <summary>
        /// IncTax is summed straight from the lines' own IncTax, so it is not rebuilt from ExTax
        /// plus Tax here.
        /// </summary>
        [EditorSequence(10)]
        [CurrencyEditor(Visible=Visible.System, Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(IncTaxFormula))]
        public double IncTax
        {
            get { return GetValue(ref _incTax, nameof(IncTax)); }
            set
            {
                if (_incTax == value) { return; }
                
                
                var preValue = IncTax;
                SetValue(ref _incTax, nameof(IncTax), value);
                var postValue = IncTax;
                
                OnPropertyChanged(nameof(IncTax), preValue, postValue);
            }
        }

        /// <summary>
        /// These hold the dotted property paths built by GetFullPropertyName with a "." separator,
        /// and DoPropertyChanged compares incoming change names against them.
        /// </summary>
        private static string AMOUNTPAID = CoreUtils.GetFullPropertyName<Invoice, double>(x => x.AmountPaid, ".");
        private static string INCTAX = CoreUtils.GetFullPropertyName<Invoice, double>(x => x.IncTax, ".");

        [EditorSequence(11)]
        [CurrencyEditor(Editable=Editable.Locked)]
        [ComplexFormula(typeof(AmountPaidFormula))]
        public double AmountPaid
        {
            get { return GetValue(ref _amountPaid, nameof(AmountPaid)); }
            set
            {
                if (_amountPaid == value) { return; }
                
                
                var preValue = AmountPaid;
                SetValue(ref _amountPaid, nameof(AmountPaid), value);
                var postValue = AmountPaid;
                
                OnPropertyChanged(nameof(AmountPaid), preValue, postValue);
            }
        }

        /// <summary>
        /// Balance has both a stored formula and a live recalculation in DoPropertyChanged; both
        /// compute IncTax minus AmountPaid.
        /// </summary>
        [EditorSequence(12)]
        [CurrencyEditor(Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(BalanceFormula))]
        public double Balance
        {
            get { return GetValue(ref _balance, nameof(Balance)); }
            set
            {
                if (_balance == value) { return; }
                
                
                var preValue = Balance;
                SetValue(ref _balance, nameof(Balance), value);
                var postValue = Balance;
                
                OnPropertyChanged(nameof(Balance), preValue, postValue);
            }
        }

        /// <summary>
        /// TERMSCALCULATION is the nested path "Terms" then "Calculation", so DoPropertyChanged
        /// reacts when the calculation text inside the Terms link changes, not only when Terms is
        /// replaced.
        /// </summary>
        private static string DATE = CoreUtils.GetFullPropertyName<Invoice, DateTime>(x => x.Date, ".");
        private static string CUSTOMERLINKTERMSCALCULATION = CoreUtils.GetFullPropertyName<Invoice, string>(x => x.Customer.Terms.Calculation, ".");
        private static string TERMSCALCULATION = CoreUtils.GetFullPropertyName<Invoice, string>(x => x.Terms.Calculation, ".");

        /// <summary>
        /// The lookup limits choices to accounts-receivable payment terms for invoices; the static
        /// constructor also links these fields from the customer's terms.
        /// </summary>
        [EditorSequence(13)]
        [LookupDefinition(typeof(AccountsReceivablePaymentTermsLookup<Invoice>))]
        [RequiredColumn]
        public PaymentTermsLink Terms
        {
            get { return GetValue(ref _terms, nameof(Terms)); }
            set
            {
                if (Equals(_terms, value)) { return; }
                
                
                var preValue = Terms;
                SetValue(ref _terms, nameof(Terms), value);
                var postValue = Terms;
                
                OnPropertyChanged(nameof(Terms), preValue, postValue);
            }
        }

        /// <summary>
        /// DueDate stays editable, but DoPropertyChanged overwrites it whenever Date or the terms
        /// calculation changes.
        /// </summary>
        [EditorSequence(14)]
        [DateEditor(Visible=Visible.System, TodayVisible=true)]
        public DateTime DueDate
        {
            get { return GetValue(ref _dueDate, nameof(DueDate)); }
            set
            {
                if (DateTime.Equals(_dueDate, value)) { return; }
                
                
                var preValue = DueDate;
                SetValue(ref _dueDate, nameof(DueDate), value);
                var postValue = DueDate;
                
                OnPropertyChanged(nameof(DueDate), preValue, postValue);
            }
        }

        [EditorSequence(15)]
        public SalesGLCodeLink SellGL
        {
            get { return GetValue(ref _sellGL, nameof(SellGL)); }
            set
            {
                if (Equals(_sellGL, value)) { return; }
                
                
                var preValue = SellGL;
                SetValue(ref _sellGL, nameof(SellGL), value);
                var postValue = SellGL;
                
                OnPropertyChanged(nameof(SellGL), preValue, postValue);
            }
        }

        /// <summary>
        /// The posting fields have NullEditor, so they get no editor control, and are set through
        /// posting rather than by hand; PostedStatus and Posted are also marked for change logging.
        /// </summary>
        [NullEditor]
        [LoggableProperty]
        [RequiredColumn]
        public PostedStatus PostedStatus
        {
            get { return GetValue(ref _postedStatus, nameof(PostedStatus)); }
            set
            {
                if (_postedStatus == value) { return; }
                
                
                var preValue = PostedStatus;
                SetValue(ref _postedStatus, nameof(PostedStatus), value);
                var postValue = PostedStatus;
                
                OnPropertyChanged(nameof(PostedStatus), preValue, postValue);
            }
        }

        [NullEditor]
        [LoggableProperty]
        public DateTime Posted
        {
            get { return GetValue(ref _posted, nameof(Posted)); }
            set
            {
                if (DateTime.Equals(_posted, value)) { return; }
                
                
                var preValue = Posted;
                SetValue(ref _posted, nameof(Posted), value);
                var postValue = Posted;
                
                OnPropertyChanged(nameof(Posted), preValue, postValue);
            }
        }

        [NullEditor]
        public string PostedNote
        {
            get { return GetValue(ref _postedNote, nameof(PostedNote)); }
            set
            {
                if (string.Equals(_postedNote, value, StringComparison.Ordinal)) { return; }
                
                
                var preValue = PostedNote;
                SetValue(ref _postedNote, nameof(PostedNote), value);
                var postValue = PostedNote;
                
                OnPropertyChanged(nameof(PostedNote), preValue, postValue);
            }
        }

        [NullEditor]
        public string PostedReference
        {
            get { return GetValue(ref _postedReference, nameof(PostedReference)); }
            set
            {
                if (string.Equals(_postedReference, value, StringComparison.Ordinal)) { return; }
                
                
                var preValue = PostedReference;
                SetValue(ref _postedReference, nameof(PostedReference), value);
                var postValue = PostedReference;
                
                OnPropertyChanged(nameof(PostedReference), preValue, postValue);
            }
        }

        /// <summary>
        /// Read-only in the editor and logged, so it records when the invoice was emailed rather
        /// than taking user input.
        /// </summary>
        [DateTimeEditor(Visible=Visible.Normal, Editable=Editable.Locked)]
        [LoggableProperty]
        public DateTime EmailedDate
        {
            get { return GetValue(ref _emailedDate, nameof(EmailedDate)); }
            set
            {
                if (DateTime.Equals(_emailedDate, value)) { return; }
                
                
                var preValue = EmailedDate;
                SetValue(ref _emailedDate, nameof(EmailedDate), value);
                var postValue = EmailedDate;
                
                OnPropertyChanged(nameof(EmailedDate), preValue, postValue);
            }
        }

        [TextBoxEditor(Visible=Visible.Normal, Editable=Editable.Locked)]
        [LoggableProperty]
        public string EmailTo
        {
            get { return GetValue(ref _emailTo, nameof(EmailTo)); }
            set
            {
                if (string.Equals(_emailTo, value, StringComparison.Ordinal)) { return; }
                
                
                var preValue = EmailTo;
                SetValue(ref _emailTo, nameof(EmailTo), value);
                var postValue = EmailTo;
                
                OnPropertyChanged(nameof(EmailTo), preValue, postValue);
            }
        }

        [NullEditor]
        public InvoiceType Type
        {
            get { return GetValue(ref _type, nameof(Type)); }
            set
            {
                if (_type == value) { return; }
                
                
                var preValue = Type;
                SetValue(ref _type, nameof(Type), value);
                var postValue = Type;
                
                OnPropertyChanged(nameof(Type), preValue, postValue);
            }
        }

        [EditorSequence(16)]
        public InvoiceStatusLink Status
        {
            get { return GetValue(ref _status, nameof(Status)); }
            set
            {
                if (Equals(_status, value)) { return; }
                
                
                var preValue = Status;
                SetValue(ref _status, nameof(Status), value);
                var postValue = Status;
                
                OnPropertyChanged(nameof(Status), preValue, postValue);
            }
        }

        /// <summary>
        /// The period dates are plain editable dates; nothing in this class checks that PeriodStart
        /// falls before PeriodEnd.
        /// </summary>
        [EditorSequence(17)]
        [DateEditor(Visible=Visible.Normal)]
        public DateTime PeriodStart
        {
            get { return GetValue(ref _periodStart, nameof(PeriodStart)); }
            set
            {
                if (DateTime.Equals(_periodStart, value)) { return; }
                
                
                var preValue = PeriodStart;
                SetValue(ref _periodStart, nameof(PeriodStart), value);
                var postValue = PeriodStart;
                
                OnPropertyChanged(nameof(PeriodStart), preValue, postValue);
            }
        }

        [EditorSequence(18)]
        [DateEditor(Visible=Visible.Normal)]
        public DateTime PeriodEnd
        {
            get { return GetValue(ref _periodEnd, nameof(PeriodEnd)); }
            set
            {
                if (DateTime.Equals(_periodEnd, value)) { return; }
                
                
                var preValue = PeriodEnd;
                SetValue(ref _periodEnd, nameof(PeriodEnd), value);
                var postValue = PeriodEnd;
                
                OnPropertyChanged(nameof(PeriodEnd), preValue, postValue);
            }
        }

        [MemoEditor]
        [EditorSequence(19)]
        public string Notes
        {
            get { return GetValue(ref _notes, nameof(Notes)); }
            set
            {
                if (string.Equals(_notes, value, StringComparison.Ordinal)) { return; }
                
                
                var preValue = Notes;
                SetValue(ref _notes, nameof(Notes), value);
                var postValue = Notes;
                
                OnPropertyChanged(nameof(Notes), preValue, postValue);
            }
        }

        /// <summary>
        /// Locked and logged like EmailedDate, so the approval time is set by code rather than
        /// typed in.
        /// </summary>
        [DateTimeEditor(Visible=Visible.Normal, Editable=Editable.Locked)]
        [LoggableProperty]
        public DateTime ApprovedDate
        {
            get { return GetValue(ref _approvedDate, nameof(ApprovedDate)); }
            set
            {
                if (DateTime.Equals(_approvedDate, value)) { return; }
                
                
                var preValue = ApprovedDate;
                SetValue(ref _approvedDate, nameof(ApprovedDate), value);
                var postValue = ApprovedDate;
                
                OnPropertyChanged(nameof(ApprovedDate), preValue, postValue);
            }
        }

        [EditorSequence(19)]
        [CurrencyEditor(Editable=Editable.Locked, Summary=Summary.Sum)]
        [ComplexFormula(typeof(TotalClaimedFormula))]
        public double TotalClaimed
        {
            get { return GetValue(ref _totalClaimed, nameof(TotalClaimed)); }
            set
            {
                if (_totalClaimed == value) { return; }
                
                
                var preValue = TotalClaimed;
                SetValue(ref _totalClaimed, nameof(TotalClaimed), value);
                var postValue = TotalClaimed;
                
                OnPropertyChanged(nameof(TotalClaimed), preValue, postValue);
            }
        }

        /// <summary>
        /// Names Number as the column the auto-increment support fills.
        /// </summary>
        public Expression<Func<Invoice, int>> AutoIncrementField()
        {
            return x => x.Number;
        }

        /// <summary>
        /// Returning null supplies no filter for the numbering.
        /// </summary>
        public Filter<Invoice> AutoIncrementFilter()
        {
            return null;
        }

        /// <summary>
        /// Supplies 1 as the auto-increment default value.
        /// </summary>
        public int AutoIncrementDefault ()
        {
            return 1;
        }

        /// <summary>
        /// For example, Number 42 with Description "Site works" gives "42: Site works"; a null
        /// Description leaves "42: ".
        /// </summary>
        public override string ToString()
        {
            return $"{Number}: {Description}";
        }

        /// <summary>
        /// The base handler runs first; each branch then reacts to one dotted property name, and if
        /// the Balance or DueDate writes come back through here, their names match no branch.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);
            // Example: IncTax is 1100 and AmountPaid changes to 400, so Balance becomes 1100 - 400
            // = 700; a null new value is treated as 0.0.
            if (name.Equals(AMOUNTPAID))
                Balance = IncTax - (double)(after ?? 0.0);
            else
                if (name.Equals(INCTAX))
                Balance = (double)(after ?? 0.0) - AmountPaid;
            else
                if (name.Equals(DATE))
            {
                // A new invoice date is pushed through the current terms' calculation to give the
                // due date.
                DueDate = CalculateTerms((DateTime)(after ?? ""), Terms.Calculation);
            }
            else
                if (name.Equals(TERMSCALCULATION))
            {
                // When only the calculation text changes, the existing Date is reused; a null new
                // text becomes "", which CalculateTerms treats as no calculation and returns Date
                // unchanged.
                DueDate = CalculateTerms(Date, (string)(after ?? ""));
            }
        }

        /// <summary>
        /// Evaluates a payment-terms expression against a model holding only the invoice date, and
        /// falls back to that date whenever there is no result.
        /// </summary>
        private DateTime CalculateTerms(DateTime date, string calculation)
        {
            // A blank or whitespace calculation means no terms rule, so the due date equals the
            // invoice date.
            if (string.IsNullOrWhiteSpace(calculation))
                return date;
            var model = new PaymentTermsCalculationModel()
            {
                Date = date
            };
            var expression = new CoreExpression<PaymentTermsCalculationModel, DateTime>(calculation);
            // Get reports success and gives back either the computed date or the evaluation error.
            if (expression.Evaluate(model).Get(out var result, out var err))
                return result;
            // A failed evaluation is logged at information level with the formula text and error
            // message, and the invoice date is used instead, so editing carries on.
            Logger.Send(LogType.Information, "", $"Error in Formula: [{calculation}] ({err.Message})");
            return date;
        }

        /// <summary>
        /// Runs once per type, before any Invoice is used, to register how the customer's data
        /// flows into the invoice's own fields.
        /// </summary>
        static Invoice()
        {
            // The four PaymentTermsLink registrations pair Customer.Terms ID, Code, Description
            // and Calculation with the matching fields on Terms; the Calculation pairing leads
            // into the terms branch of DoPropertyChanged.
            LinkedProperties.Register<Invoice, PaymentTermsLink, Guid>(x => x.Customer.Terms, x => x.ID, x => x.Terms.ID, null);
            LinkedProperties.Register<Invoice, PaymentTermsLink, string>(x => x.Customer.Terms, x => x.Code, x => x.Terms.Code, null);
            LinkedProperties.Register<Invoice, PaymentTermsLink, string>(x => x.Customer.Terms, x => x.Description, x => x.Terms.Description, null);
            LinkedProperties.Register<Invoice, PaymentTermsLink, string>(x => x.Customer.Terms, x => x.Calculation, x => x.Terms.Calculation, null);
            // Only the GL code ID is linked from the customer, so SellGL receives the customer's
            // GLCode identity.
            LinkedProperties.Register<Invoice, SalesGLCodeLink, Guid>(x => x.Customer.GLCode, x => x.ID, x => x.SellGL.ID, null);
        }

        /// <summary>
        /// Claimed is the sum of ExTax over every InvoiceLine whose Invoice.ID equals this
        /// invoice's ID.
        /// </summary>
        private class ClaimedFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                // WithLink pairs the line's Invoice.ID with this invoice's ID, and that join picks
                // which lines are summed.
                return Aggregate<InvoiceLine>(AggregateCalculation.Sum, x => x.Property(x => x.ExTax)).WithLink(x => x.Invoice.ID, x => x.ID);
            }
        }

        /// <summary>
        /// ExTax = Claimed - Retained; for example Claimed 1000 and Retained 50 give ExTax 950.
        /// </summary>
        private class ExTaxFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Formula(FormulaOperator.Subtract,
                    Property(x => x.Claimed),
                    Property(x => x.Retained)
                    );
            }
        }

        /// <summary>
        /// Tax is the sum of Tax over the invoice's lines, joined the same way as Claimed.
        /// </summary>
        private class TaxFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Aggregate<InvoiceLine>(AggregateCalculation.Sum, x => x.Property(x => x.Tax)).WithLink(x => x.Invoice.ID, x => x.ID);
            }
        }

        /// <summary>
        /// IncTax is the sum of the lines' own IncTax values rather than ExTax plus Tax at invoice
        /// level.
        /// </summary>
        private class IncTaxFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Aggregate<InvoiceLine>(AggregateCalculation.Sum, x => x.Property(x => x.IncTax)).WithLink(x => x.Invoice.ID, x => x.ID);
            }
        }

        /// <summary>
        /// AmountPaid totals the Amount of every InvoiceReceipt linked to this invoice by
        /// Invoice.ID.
        /// </summary>
        private class AmountPaidFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Aggregate<InvoiceReceipt>(AggregateCalculation.Sum, x => x.Property(x => x.Amount)).WithLink(x => x.Invoice.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Balance = IncTax - AmountPaid, the same rule DoPropertyChanged applies live; for example
        /// 1100 less receipts of 400 leaves 700.
        /// </summary>
        private class BalanceFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Formula(FormulaOperator.Subtract,
                    Property(x => x.IncTax),
                    Property(x => x.AmountPaid)
                    );
            }
        }

        /// <summary>
        /// TotalClaimed sums the lines' ClaimAmount, a different line field from the ExTax that
        /// Claimed sums.
        /// </summary>
        private class TotalClaimedFormula : ComplexFormulaGenerator<Invoice, double>
        {
            public override IComplexFormulaNode<Invoice, double> GetFormula()
            {
                return Aggregate<InvoiceLine>(AggregateCalculation.Sum, x => x.Property(x => x.ClaimAmount)).WithLink(x => x.Invoice.ID, x => x.ID);
            }
        }

        /// <summary>
        /// Fields are set directly rather than through the setters, so construction raises no
        /// change notifications and does not run the DueDate calculation.
        /// </summary>
        public Invoice()
        {
            // Notes starts empty rather than null, and Date and DueDate both start at today's
            // date, so a new invoice is due the same day until its terms are applied.
            _notes = "";
            _dueDate = DateTime.Today;
            _date = DateTime.Today;
        }
    }
}
