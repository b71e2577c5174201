/*
 * Holds an accounts-payable bill as a set of change-notifying properties kept in private fields.
 * Several of these values are computed by aggregate formulas over related line, payment, document
 * and approval rows. Each setter ignores unchanged values, stores through SetValue, then raises
 * OnPropertyChanged with the old and new value. The DoPropertyChanged override reacts to those
 * notifications by keeping Balance and PaymentDate in step with the totals, the bill date and the
 * terms calculation. The static constructor ties the supplier's payment terms to the bill's Terms.
 * CalculateApprovalStatus folds per-approver statuses into one bill-level status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking("Accounts Payable")]
    public class Bill : Entity, IPersistent, IRemotable, IPostable, ILicense<AccountsPayableLicense>, IDataEntryInstance, IProblems<ManagedProblem>
    {
        /// <summary>
        /// The backing fields are read and written through GetValue and SetValue in their matching
        /// properties; elsewhere in this class they appear only in the setters' equality guards.
        /// </summary>
        private SupplierLink _supplier;
        private String _number;
        private String _description;
        private DateTime _date;
        private PaymentTermsLink _terms;
        private DateTime _paid;
        private DateTime _accounting;
        private DateTime _dataEntered;
        private DateTime _checked;
        private BillApprovalSetLink _approvalSet;
        private Boolean _isApproved;
        private BillApprovalStatus _status;
        private double _exTax;
        private double _tax;
        private double _incTax;
        private double _paidAmount;
        private double _balance;
        private int _documents;
        private String _outstandingApprovals;
        private DateTime _posted;
        private PostedStatus _postedStatus;
        private String _postedNote;
        private String _postedReference;
        private ManagedProblem _problem;
        private DateTime _approved;

        [RequiredColumn]
        [EntityRelationship(DeleteAction.SetNull)]
        [EditorSequence(1)]
        public SupplierLink Supplier
        {
            get => GetValue(typeof(SupplierLink), ref _supplier, nameof(Supplier));
            set
            {
                // Returning early on an equal value means no notification is raised, so side
                // effects in DoPropertyChanged run only for real changes; the other value setters
                // below use the same guard, read-before, SetValue, notify sequence.
                if (Equals(_supplier, value))
                    return;
                
                // Both old values are captured before the write, because the obsolete SupplierLink
                // alias reads through Supplier and would already show the new value afterwards.
                var suppBefore = Supplier;
                var linkBefore = SupplierLink;
                    
                SetValue(typeof(SupplierLink), ref _supplier, nameof(Supplier), value);

                // Listeners still bound to the old SupplierLink name get their own before/after
                // pair, raised ahead of the one for Supplier.
                OnPropertyChanged(nameof(SupplierLink), linkBefore, SupplierLink);
                
                OnPropertyChanged(nameof(Supplier), suppBefore, Supplier);
                
            }
        }
        [Obsolete("Replaced by Supplier"), ObsoleteProperty(nameof(Supplier))]
        public SupplierLink SupplierLink
        {
            // Reads straight through Supplier, so code using the old name always sees the same
            // link.
            get => Supplier;
            set
            {
                if (Equals(SupplierLink, value))
                    return;
                
                var valueBefore = SupplierLink;
                OnPropertyChanged(nameof(SupplierLink), valueBefore, SupplierLink);
            }
        }

        [CodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(2)]
        public String Number
        {
            get => GetValue(typeof(String), ref _number, nameof(Number));
            set
            {
                if (string.Equals(_number, value))
                    return;
                var valueBefore = Number;
                SetValue(typeof(String), ref _number, nameof(Number), value);
                OnPropertyChanged(nameof(Number), valueBefore, Number);
            }
        }
        [MemoEditor]
        [EditorSequence(3)]
        public String Description
        {
            get => GetValue(typeof(String), ref _description, nameof(Description));
            set
            {
                if (string.Equals(_description, value))
                    return;
                
                var valueBefore = Description;
                SetValue(typeof(String), ref _description, nameof(Description), value);
                OnPropertyChanged(nameof(Description), valueBefore, Description);
            }
        }
        [DateEditor]
        [EditorSequence(4)]
        public DateTime BillDate
        {
            get => GetValue(typeof(DateTime), ref _date, nameof(BillDate));
            set
            {
                if (DateTime.Equals(_date, value))
                    return;
                var valueBefore = BillDate;
                SetValue(typeof(DateTime), ref _date, nameof(BillDate), value);
                OnPropertyChanged(nameof(BillDate), valueBefore, BillDate);
            }
        }

        /// <summary>
        /// Property paths computed once for the type, which DoPropertyChanged compares against
        /// incoming change names; the bill's own terms calculation and the supplier's terms
        /// calculation get separate entries, so either path can be matched.
        /// </summary>
        private static String BILLDATE = CoreUtils.GetFullPropertyName<Bill, DateTime>(x => x.BillDate);
        private static String TERMSCALCULATION = CoreUtils.GetFullPropertyName<Bill, String>(x => x.Terms.Calculation);
        private static String SUPPLIERLINKTERMSCALCULATION = CoreUtils.GetFullPropertyName<Bill, String>(x => x.Supplier.Terms.Calculation);
        private static String AMOUNTPAID = CoreUtils.GetFullPropertyName<Bill, double>(x => x.AmountPaid);
        private static String INCTAX = CoreUtils.GetFullPropertyName<Bill, double>(x => x.IncTax);
        
        [LookupDefinition(typeof(AccountsPayablePaymentTermsLookup<Bill>))]
        [EditorSequence(5)]
        public PaymentTermsLink Terms
        {
            // Besides direct edits, this link is tied to Supplier.Terms by the four registrations
            // in the static constructor.
            get => GetValue(typeof(PaymentTermsLink), ref _terms, nameof(Terms));
            set
            {
                if (Equals(_terms, value))
                    return;
                var valueBefore = Terms;
                SetValue(typeof(PaymentTermsLink), ref _terms, nameof(Terms), value);
                OnPropertyChanged(nameof(Terms), valueBefore, Terms);
            }
        }
        [DateEditor]
        [EditorSequence(6)]
        public DateTime PaymentDate
        {
            // Normally derived rather than typed: DoPropertyChanged overwrites it whenever a
            // change to BillDate or to a terms calculation is reported, so a hand-entered date
            // lasts only until the next such change.
            get => GetValue(typeof(DateTime), ref _paid, nameof(PaymentDate));
            set
            {
                if (DateTime.Equals(_paid, value))
                    return;
                var valueBefore = PaymentDate;
                SetValue(typeof(DateTime), ref _paid, nameof(PaymentDate), value);
                OnPropertyChanged(nameof(PaymentDate), valueBefore, PaymentDate);
            }
        }
        [DateEditor]
        [EditorSequence(7)]
        public DateTime AccountingDate
        {
            get => GetValue(typeof(DateTime), ref _accounting, nameof(AccountingDate));
            set
            {
                if (DateTime.Equals(_accounting, value))
                    return;
                var valueBefore = AccountingDate;
                SetValue(typeof(DateTime), ref _accounting, nameof(AccountingDate), value);
                OnPropertyChanged(nameof(AccountingDate), valueBefore, AccountingDate);
            }
        }
        [TimestampEditor]
        [EditorSequence("Additional",1)]
        public DateTime DataEntered
        {
            // Timestamp shown in the Additional editor group, first in that group's sequence.
            get => GetValue(typeof(DateTime), ref _dataEntered, nameof(DataEntered));
            set
            {
                if (DateTime.Equals(_dataEntered, value))
                    return;
                var valueBefore = DataEntered;
                SetValue(typeof(DateTime), ref _dataEntered, nameof(DataEntered), value);
                OnPropertyChanged(nameof(DataEntered), valueBefore, DataEntered);
            }
        }
        [TimestampEditor]
        [Security(typeof(CanCheckBills), Editable = Editable.Hidden)]
        [EditorSequence("Additional", 2)]
        public DateTime Checked
        {
            // Second timestamp in the Additional group; its editor visibility is tied to the
            // CanCheckBills security token.
            get => GetValue(typeof(DateTime), ref _checked, nameof(Checked));
            set
            {
                if (DateTime.Equals(_checked, value))
                    return;            
                var valueBefore = Checked;
                SetValue(typeof(DateTime), ref _checked, nameof(Checked), value);
                OnPropertyChanged(nameof(Checked), valueBefore, Checked);
            }
        }

        [RequiredColumn]
        [Editable(Editable.Hidden)]
        [EditorSequence("Additional", 4)]
        public BillApprovalSetLink ApprovalSet
        {
            // Required for every stored bill but hidden from editors; it names the approval set
            // that the bill's approvals belong to.
            get => GetValue(typeof(BillApprovalSetLink), ref _approvalSet, nameof(ApprovalSet));
            set
            {
                if (Equals(_approvalSet, value))
                    return;
                var valueBefore = ApprovalSet;
                SetValue(typeof(BillApprovalSetLink), ref _approvalSet, nameof(ApprovalSet), value);
                OnPropertyChanged(nameof(ApprovalSet), valueBefore, ApprovalSet);
            }
        }

        [NullEditor]
        [Obsolete("Replaced with Status", true)]
        public Boolean IsApproved
        {
            // Declared obsolete with the error flag set, so any compiled reference to it fails to
            // build; ApprovalStatus holds the approval state instead.
            get => GetValue(typeof(bool), ref _isApproved, nameof(IsApproved));
            set
            {
                if (_isApproved == value)
                    return;
                var valueBefore = IsApproved;
                SetValue(typeof(bool), ref _isApproved, nameof(IsApproved), value);
                OnPropertyChanged(nameof(IsApproved), valueBefore, IsApproved);
            }
        }

        [Editable(Editable.Disabled)]
        public BillApprovalStatus ApprovalStatus
        {
            // Disabled in editors; the combining rule for individual approval statuses is
            // CalculateApprovalStatus at the end of the class.
            get => GetValue(typeof(BillApprovalStatus), ref _status, nameof(ApprovalStatus));
            set
            {
                if (_status == value)
                    return;
                var valueBefore = ApprovalStatus;
                SetValue(typeof(BillApprovalStatus), ref _status, nameof(ApprovalStatus), value);
                OnPropertyChanged(nameof(ApprovalStatus), valueBefore, ApprovalStatus);
            }
        }
        
        /// <summary>
        /// Sums ExTax over every BillLine whose Bill.ID equals this bill's ID. The first WithLink
        /// selector picks the key on the line and the second the key on the bill; for example,
        /// lines of 100 and 50 give an ExTax of 150.
        /// </summary>
        private class ExTaxFormula : ComplexFormulaGenerator<Bill, double>
        {
            public override IComplexFormulaNode<Bill, double> GetFormula()
            {
                return Aggregate<BillLine>(
                    AggregateCalculation.Sum,
                    line => 
                        line.Property(x => x.ExTax)
                ).WithLink(x => x.Bill.ID, x => x.ID);
            }
        }

        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [ComplexFormula(typeof(ExTaxFormula))]
        public double ExTax
        {
            get => GetValue(typeof(Double), ref _exTax, nameof(ExTax));
            set
            {
                if (_exTax == value)
                    return;
                var valueBefore = ExTax;
                SetValue(typeof(Double), ref _exTax, nameof(ExTax), value);
                OnPropertyChanged(nameof(ExTax), valueBefore, ExTax);
            }
        }
        
        /// <summary>
        /// Same aggregation as ExTaxFormula, summing each linked line's Tax instead.
        /// </summary>
        private class TaxFormula : ComplexFormulaGenerator<Bill, double>
        {
            public override IComplexFormulaNode<Bill, double> GetFormula()
            {
                return Aggregate<BillLine>(
                    AggregateCalculation.Sum,
                    line => 
                        line.Property(x => x.Tax)
                ).WithLink(x => x.Bill.ID, x => x.ID);
            }
        }

        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [ComplexFormula(typeof(TaxFormula))]
        public double Tax
        {
            get => GetValue(typeof(Double), ref _tax, nameof(Tax));
            set
            {
                if (_tax == value)
                    return;
                var valueBefore = Tax;
                SetValue(typeof(Double), ref _tax, nameof(Tax), value);
                OnPropertyChanged(nameof(Tax), valueBefore, Tax);
            }
        }
        
        /// <summary>
        /// Sums each linked line's IncTax. Balance depends on this total, both in BalanceFormula
        /// and in the local recomputation in DoPropertyChanged.
        /// </summary>
        private class IncTaxFormula : ComplexFormulaGenerator<Bill, double>
        {
            public override IComplexFormulaNode<Bill, double> GetFormula()
            {
                return Aggregate<BillLine>(
                    AggregateCalculation.Sum,
                    line => 
                        line.Property(x => x.IncTax)
                ).WithLink(x => x.Bill.ID, x => x.ID);
            }
        }

        [DoubleEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [ComplexFormula(typeof(IncTaxFormula))]
        public double IncTax
        {
            get => GetValue(typeof(Double), ref _incTax, nameof(IncTax));
            set
            {
                if (_incTax == value)
                    return;
                var valueBefore = IncTax;
                SetValue(typeof(Double), ref _incTax, nameof(IncTax), value);
                OnPropertyChanged(nameof(IncTax), valueBefore, IncTax);
            }
        }
        
        /// <summary>
        /// Sums Amount over every BillPayment linked by Bill.ID; payments of 30 and 10 give an
        /// AmountPaid of 40.
        /// </summary>
        private class AmountPaidFormula : ComplexFormulaGenerator<Bill, double>
        {
            public override IComplexFormulaNode<Bill, double> GetFormula()
            {
                return Aggregate<BillPayment>(
                    AggregateCalculation.Sum,
                    payment => 
                        payment.Property(x => x.Amount)
                ).WithLink(x => x.Bill.ID, x => x.ID);
            }
        }

        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [ComplexFormula(typeof(AmountPaidFormula))]
        public double AmountPaid
        {
            get => GetValue(typeof(Double), ref _paidAmount, nameof(AmountPaid));
            set
            {
                if (_paidAmount == value)
                    return;
                var valueBefore = AmountPaid;
                SetValue(typeof(Double), ref _paidAmount, nameof(AmountPaid), value);
                OnPropertyChanged(nameof(AmountPaid), valueBefore, AmountPaid);
            }
        }

        /// <summary>
        /// Balance is IncTax minus AmountPaid, so 110 owed with 40 paid gives 70. DoPropertyChanged
        /// repeats this subtraction locally whenever either operand changes.
        /// </summary>
        private class BalanceFormula : ComplexFormulaGenerator<Bill, double>
        {
            public override IComplexFormulaNode<Bill, double> GetFormula()
            {
                return Formula(
                    FormulaOperator.Subtract,
                    Property(x => x.IncTax),
                    Property(x => x.AmountPaid)
                );
            }
        }

        [CurrencyEditor(Editable = Editable.Disabled, Summary = Summary.Sum)]
        [ComplexFormula(typeof(BalanceFormula))]
        public double Balance
        {
            get => GetValue(typeof(Double), ref _balance, nameof(Balance));
            set
            {
                if (_balance == value)
                    return;
                var valueBefore = Balance;
                SetValue(typeof(Double), ref _balance, nameof(Balance), value);
                OnPropertyChanged(nameof(Balance), valueBefore, Balance);
            }
        }

        /// <summary>
        /// Counts BillDocument rows by ID; unlike the other aggregates, the document is matched
        /// through its Entity.ID rather than a Bill link.
        /// </summary>
        private class DocumentsFormula : ComplexFormulaGenerator<Bill, int>
        {
            public override IComplexFormulaNode<Bill, int> GetFormula()
            {
                return Count<BillDocument, Guid>(
                    doc =>
                        doc.Property(x => x.ID)
                ).WithLink(x => x.Entity.ID, x => x.ID);
            }
        }
        
        [ComplexFormula(typeof(DocumentsFormula))]
        [IntegerEditor(Editable = Editable.Disabled)]
        public int Documents
        {
            get => GetValue(typeof(int), ref _documents, nameof(Documents));
            set
            {
                if (_documents == value)
                    return;
                var valueBefore = Documents;
                SetValue(typeof(int), ref _documents, nameof(Documents), value);
                OnPropertyChanged(nameof(Documents), valueBefore, Documents);
            }
        }

        /// <summary>
        /// Joins the employee codes of linked BillApproval rows whose status is still
        /// NotYetApproved; approvals already approved or rejected drop out, so a fully decided bill
        /// has no codes listed.
        /// </summary>
        private class OutstandingApprovalsFormula : ComplexFormulaGenerator<Bill, String>
        {
            public override IComplexFormulaNode<Bill, String> GetFormula()
            {
                return Aggregate(
                    AggregateCalculation.Concatenate,
                    appr => appr.Property(x => x.Employee.Code),
                    Filter<BillApproval>
                        .Where(x => x.Status)
                        .IsEqualTo(BillApprovalStatus.NotYetApproved)
                ).WithLink(x => x.Bill.ID, x => x.ID);
            }
        }
        
        [ComplexFormula(typeof(OutstandingApprovalsFormula))]
        [Editable(Editable.Disabled)]
        public String OutstandingApprovals
        {
            get => GetValue(typeof(String), ref _outstandingApprovals, nameof(OutstandingApprovals));
            set
            {
                if (string.Equals(_outstandingApprovals, value))
                    return;
                var valueBefore = OutstandingApprovals;
                SetValue(typeof(String), ref _outstandingApprovals, nameof(OutstandingApprovals), value);
                OnPropertyChanged(nameof(OutstandingApprovals), valueBefore, OutstandingApprovals);
            }
        }

        [NullEditor]
        [LoggableProperty]
        public DateTime Posted
        {
            // Posted, PostedStatus, PostedNote and PostedReference use NullEditor; of the four,
            // only Posted and PostedStatus carry LoggableProperty, and only PostedStatus is a
            // required column.
            get => GetValue(typeof(DateTime), ref _posted, nameof(Posted));
            set
            {
                if (DateTime.Equals(_posted, value))
                    return;
                var valueBefore = Posted;
                SetValue(typeof(DateTime), ref _posted, nameof(Posted), value);
                OnPropertyChanged(nameof(Posted), valueBefore, Posted);
            }
        }
        
        
        [NullEditor]
        [LoggableProperty]
        [RequiredColumn]
        public PostedStatus PostedStatus
        {
            get => GetValue(typeof(PostedStatus), ref _postedStatus, nameof(PostedStatus));
            set
            {
                if (_postedStatus == value)
                    return;
                var valueBefore = PostedStatus;
                SetValue(typeof(PostedStatus), ref _postedStatus, nameof(PostedStatus), value);
                OnPropertyChanged(nameof(PostedStatus), valueBefore, PostedStatus);
            }
        }
        
        [NullEditor]
        public String PostedNote
        {
            get => GetValue(typeof(String), ref _postedNote, nameof(PostedNote));
            set
            {
                if (string.Equals(_postedNote, value))
                    return;
                var valueBefore = PostedNote;
                SetValue(typeof(String), ref _postedNote, nameof(PostedNote), value);
                OnPropertyChanged(nameof(PostedNote), valueBefore, PostedNote);
            }
        }

        [NullEditor]
        public String PostedReference
        {
            get => GetValue(typeof(String), ref _postedReference, nameof(PostedReference));
            set
            {
                if (string.Equals(_postedReference, value))
                    return;
                var valueBefore = PostedReference;
                SetValue(typeof(String), ref _postedReference, nameof(PostedReference), value);
                OnPropertyChanged(nameof(PostedReference), valueBefore, PostedReference);
            }
        }
        
        /// <summary>
        /// Evaluates the terms calculation as an expression, passing the bill date in as the
        /// parameter Date, and returns the result as a DateTime. A blank or whitespace calculation
        /// returns the input date unchanged, so a bill without terms is due on its own date.
        /// </summary>
        private DateTime CalculateTerms(DateTime date, string calculation)
        {
            if (string.IsNullOrWhiteSpace(calculation))
            {
                return date;
            }
            // The key must match the identifier used inside the calculation text, since this
            // dictionary is the expression's only source of values.
            var parameters = new Dictionary<string, object>()
            {
                { "Date", date }
            };
            try
            {
                var expression = new CoreExpression(calculation);
                object result = expression.Evaluate(parameters);
                // ChangeType may yield null, and the ?? falls back to the input date before the
                // unboxing cast.
                return (DateTime)(CoreUtils.ChangeType(result, typeof(DateTime)) ?? date);
            
            }
            catch (Exception Err)
            {
                // Any parse, evaluation or conversion failure is logged together with the formula
                // text, and the input date is returned, so PaymentDate still gets a value.
                Logger.Send(LogType.Error, "", $"Error in Formula: [{calculation}] ({Err.Message})");
                return date;
            }
        }

        /// <summary>
        /// Base handling runs first; then the reported name is matched against the paths computed
        /// once above, and at most one branch runs per notification. Changes to payments or totals
        /// refresh Balance, and changes to the bill date or either terms calculation refresh
        /// PaymentDate. The values these branches assign, Balance and PaymentDate, match none of
        /// the names tested here.
        /// </summary>
        protected override void DoPropertyChanged(string name, object before, object after)
        {
            base.DoPropertyChanged(name, before, after);

            if (name.Equals(AMOUNTPAID))
            {
                // after holds the new payment total, with null read as 0.0; with IncTax 110 and a
                // new AmountPaid of 40, Balance becomes 70.
                Balance = IncTax - (double)(after ?? 0.0);
            }
            else if (name.Equals(INCTAX))
            {
                // after holds the new IncTax total; a new IncTax of 120 with 40 already paid gives
                // a Balance of 80.
                Balance = (double)(after ?? 0.0) - AmountPaid;
            }
            else if (name.Equals(BILLDATE))
            {
                // Combines the new bill date with the current Terms.Calculation; when that
                // calculation is blank, PaymentDate simply becomes the new bill date.
                PaymentDate = CalculateTerms((DateTime)(after ?? ""), Terms.Calculation);
            }
            else if (name.Equals(TERMSCALCULATION))
            {
                // Applies the new calculation text to the current BillDate. A null new value
                // becomes an empty string, which CalculateTerms treats as no terms, so PaymentDate
                // then equals BillDate.
                PaymentDate = CalculateTerms(BillDate, (String)(after??""));
            }
            else if (name.Equals(SUPPLIERLINKTERMSCALCULATION))
            {
                // Same recomputation when the reported change comes through the supplier's terms
                // calculation, which the static constructor links to the bill's own terms.
                PaymentDate = CalculateTerms(BillDate, (String)(after??""));
            }
        }

        /// <summary>
        /// Runs once, before the type is first used and after the static path fields above are set.
        /// It registers four links from the supplier's payment terms to the bill's Terms, one each
        /// for ID, Code, Description and Calculation. In each registration the selectors give the
        /// source object, the field read from it and the target path on the bill.
        /// </summary>
        static Bill()
        {
            LinkedProperties.Register<Bill, PaymentTermsLink, Guid>(
                x => x.Supplier.Terms,
                x => x.ID,
                x => x.Terms.ID
            );
            LinkedProperties.Register<Bill, PaymentTermsLink, String>(
                x => x.Supplier.Terms,
                x => x.Code,
                x => x.Terms.Code
            );
            LinkedProperties.Register<Bill, PaymentTermsLink, String>(
                x => x.Supplier.Terms,
                x => x.Description,
                x => x.Terms.Description
            );
            LinkedProperties.Register<Bill, PaymentTermsLink, String>(
                x => x.Supplier.Terms,
                x => x.Calculation,
                x => x.Terms.Calculation
            );
        }
        
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem
        {
            // Holds the managed problem recorded against this bill, shown first in the Issues
            // editor group.
            get => GetValue(typeof(ManagedProblem), ref _problem, nameof(Problem));
            set
            {
                if (Equals(_problem, value))
                    return;
                var valueBefore = Problem;
                SetValue(typeof(ManagedProblem), ref _problem, nameof(Problem), value);
                OnPropertyChanged(nameof(Problem), valueBefore, Problem);
            }
        }

        /// <summary>
        /// Obsolete without the error flag, so existing references still compile with a warning and
        /// the value can still be read and written.
        /// </summary>
        [Obsolete("Replaced with IsApproved aggregate")]
        public DateTime Approved
        {
            get
            {
                return GetValue(typeof(DateTime), ref _approved, nameof(Approved));
            }
            set
            {
                if (DateTime.Equals(_approved,value))
                    return;
                var valueBefore = Approved;
                SetValue(typeof(DateTime), ref _approved, nameof(Approved), value);
                OnPropertyChanged(nameof(Approved), valueBefore, Approved);
            }
        }

        

        /// <summary>
        /// Returns Approved when there are no statuses at all or all of them are Approved;
        /// otherwise Rejected if any is Rejected; otherwise NotYetApproved. For example, [Approved,
        /// NotYetApproved] gives NotYetApproved and [Approved, Rejected, NotYetApproved] gives
        /// Rejected. The array must not be null, since Any is called on it directly.
        /// </summary>
        public static BillApprovalStatus CalculateApprovalStatus(BillApprovalStatus[] statuses)
        {
            // Default result when statuses remain undecided and none is Rejected.
            BillApprovalStatus status = BillApprovalStatus.NotYetApproved;
            
            // The empty check comes first, so an empty array counts as Approved; All would return
            // true for an empty array as well.
            if(!statuses.Any() || statuses.All(x => x == BillApprovalStatus.Approved))
                status = BillApprovalStatus.Approved;
            else if (CoreUtils.Contains(statuses, BillApprovalStatus.Rejected))
                status = BillApprovalStatus.Rejected;
            
            return status;
        }
    }
}
