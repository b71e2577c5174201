/*
 * An invoice line entity holding a description, quantity, amount, ex-tax, tax and inc-tax figures,
 * a tax code and rate, job scope, cost centre, sales GL code, progress-claim fields and an
 * ordering sequence. Every property reads through GetValue and writes through SetValue, and its
 * setter raises OnPropertyChanged with old and new values only when the new value differs from the
 * backing field. The static constructor ties the tax code's Rate to TaxRate through
 * LinkedProperties. The nested JobScopeLookup limits selectable scopes to approved scopes of the
 * single job that all the given lines' invoices share. InvoiceLineLink is the reference type,
 * carrying ID and ExTax.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;


namespace Selnoto.Classes
{
    [UserTracking(typeof(Invoice))]
    [EntitySecurity(CanView = typeof(CanView<Invoice>), CanEdit = typeof(CanEdit<Invoice>), CanDelete = typeof(CanEdit<Invoice>))]
    public class InvoiceLine : Entity, IPersistent, IRemotable, ISequenceable, IOneToMany<Invoice>, ITaxable, ILicense<AccountsReceivableLicense>
    {
        /// <summary>
        /// A static constructor runs once for the type, before first use, so the registration below
        /// happens once rather than per instance.
        /// </summary>
        static InvoiceLine()
        {
            // The three expressions name the link on the line (TaxCode), the property read from
            // that link (Rate), and the line property it is registered against (TaxRate).
            LinkedProperties.Register<InvoiceLine, TaxCodeLink, double>(
                x => x.TaxCode,
                x => x.Rate,
                (InvoiceLine y) => y.TaxRate
            );
        }

        enum Suppress { This }

        /// <summary>
        /// The setter captures old values of both Invoice and its alias InvoiceLink before
        /// SetValue, and new values after, because InvoiceLink's getter returns Invoice. It then
        /// raises InvoiceLink's change before Invoice's, so listeners on either name see the
        /// change.
        /// </summary>
        [NullEditor]
        [EntityRelationship(DeleteAction.SetNull)]
        public InvoiceLink Invoice { get { return GetValue<InvoiceLink>(typeof(InvoiceLink), ref _invoice, "Invoice"); } set { if (!object.Equals(_invoice, value)) { object ov1 = this.Invoice; object ov2 = this.InvoiceLink; SetValue<InvoiceLink>(typeof(InvoiceLink), ref _invoice, "Invoice", value); object nv2 = this.InvoiceLink; OnPropertyChanged("InvoiceLink", ov2, nv2); object nv1 = this.Invoice; OnPropertyChanged("Invoice", ov1, nv1); } } }

        private InvoiceLink _invoice;

        /// <summary>
        /// Reads return Invoice. The ObsoleteProperty attribute names Invoice as the replacement.
        /// </summary>
        [Obsolete("Replaced by Invoice"), ObsoleteProperty(nameof(Invoice))]
        public InvoiceLink InvoiceLink { get { return Invoice; } set { if (!object.Equals(this.InvoiceLink, value)) { object ov = this.InvoiceLink; object nv = this.InvoiceLink; OnPropertyChanged("InvoiceLink", ov, nv); } } }

        /// <summary>
        /// EditorSequence numbers 1 to 14 run through the visible fields in order. Inserting a
        /// field means choosing its place in this numbering.
        /// </summary>
        [MemoEditor]
        [EditorSequence(1)]
        public string Description { get { return GetValue<string>(typeof(string), ref _description, "Description"); } set { if (!String.Equals(_description, value)) { object ov = this.Description; SetValue<string>(typeof(string), ref _description, "Description", value); object nv = this.Description; OnPropertyChanged("Description", ov, nv); } } }

        private string _description;

        /// <summary>
        /// A new line starts at 1, set in the constructor. The != test on a double means that
        /// setting NaN counts as a change every time, since NaN never equals itself.
        /// </summary>
        [DoubleEditor]
        [EditorSequence(2)]
        public double Quantity { get { return GetValue<double>(typeof(double), ref _quantity, "Quantity"); } set { if (_quantity != value) { object ov = this.Quantity; SetValue<double>(typeof(double), ref _quantity, "Quantity", value); object nv = this.Quantity; OnPropertyChanged("Quantity", ov, nv); } } }

        private double _quantity;

        [CurrencyEditor]
        [EditorSequence(3)]
        public double Amount { get { return GetValue<double>(typeof(double), ref _amount, "Amount"); } set { if (_amount != value) { object ov = this.Amount; SetValue<double>(typeof(double), ref _amount, "Amount", value); object nv = this.Amount; OnPropertyChanged("Amount", ov, nv); } } }

        private double _amount;

        /// <summary>
        /// ExTax, Tax and IncTax are stored independently. Nothing in this class derives them from
        /// Quantity, Amount or TaxRate, so whatever sets one must keep the others consistent.
        /// </summary>
        [DoubleEditor(Summary = Summary.Sum)]
        [EditorSequence(4)]
        public double ExTax { get { return GetValue<double>(typeof(double), ref _exTax, "ExTax"); } set { if (_exTax != value) { object ov = this.ExTax; SetValue<double>(typeof(double), ref _exTax, "ExTax", value); object nv = this.ExTax; OnPropertyChanged("ExTax", ov, nv); } } }

        private double _exTax;

        [EditorSequence(5)]
        public TaxCodeLink TaxCode { get { return GetValue<TaxCodeLink>(typeof(TaxCodeLink), ref _taxCode, "TaxCode"); } set { if (!object.Equals(_taxCode, value)) { object ov = this.TaxCode; SetValue<TaxCodeLink>(typeof(TaxCodeLink), ref _taxCode, "TaxCode", value); object nv = this.TaxCode; OnPropertyChanged("TaxCode", ov, nv); } } }

        private TaxCodeLink _taxCode;

        /// <summary>
        /// Hidden from editing. This is the property named as the target in the static
        /// constructor's registration.
        /// </summary>
        [DoubleEditor(Editable = Editable.Hidden)]
        [EditorSequence(6)]
        public double TaxRate { get { return GetValue<double>(typeof(double), ref _taxRate, "TaxRate"); } set { if (_taxRate != value) { object ov = this.TaxRate; SetValue<double>(typeof(double), ref _taxRate, "TaxRate", value); object nv = this.TaxRate; OnPropertyChanged("TaxRate", ov, nv); } } }

        private double _taxRate;

        /// <summary>
        /// Tax, like ExTax, IncTax and ClaimAmount, is marked Summary.Sum.
        /// </summary>
        [DoubleEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        [EditorSequence(7)]
        public double Tax { get { return GetValue<double>(typeof(double), ref _tax, "Tax"); } set { if (_tax != value) { object ov = this.Tax; SetValue<double>(typeof(double), ref _tax, "Tax", value); object nv = this.Tax; OnPropertyChanged("Tax", ov, nv); } } }

        private double _tax;

        [DoubleEditor(Summary = Summary.Sum)]
        [EditorSequence(8)]
        public double IncTax { get { return GetValue<double>(typeof(double), ref _incTax, "IncTax"); } set { if (_incTax != value) { object ov = this.IncTax; SetValue<double>(typeof(double), ref _incTax, "IncTax", value); object nv = this.IncTax; OnPropertyChanged("IncTax", ov, nv); } } }

        private double _incTax;

        /// <summary>
        /// Choices are restricted by the nested JobScopeLookup below.
        /// </summary>
        [EditorSequence(9)]
        [LookupDefinition(typeof(JobScopeLookup))]
        public JobScopeLink Scope { get { return GetValue<JobScopeLink>(typeof(JobScopeLink), ref _scope, "Scope"); } set { if (!object.Equals(_scope, value)) { object ov = this.Scope; SetValue<JobScopeLink>(typeof(JobScopeLink), ref _scope, "Scope", value); object nv = this.Scope; OnPropertyChanged("Scope", ov, nv); } } }

        private JobScopeLink _scope;

        [EditorSequence(10)]
        public CostCentreLink CostCentre { get { return GetValue<CostCentreLink>(typeof(CostCentreLink), ref _costCentre, "CostCentre"); } set { if (!object.Equals(_costCentre, value)) { object ov = this.CostCentre; SetValue<CostCentreLink>(typeof(CostCentreLink), ref _costCentre, "CostCentre", value); object nv = this.CostCentre; OnPropertyChanged("CostCentre", ov, nv); } } }

        private CostCentreLink _costCentre;

        [EditorSequence(11)]
        public SalesGLCodeLink SellGL { get { return GetValue<SalesGLCodeLink>(typeof(SalesGLCodeLink), ref _sellGL, "SellGL"); } set { if (!object.Equals(_sellGL, value)) { object ov = this.SellGL; SetValue<SalesGLCodeLink>(typeof(SalesGLCodeLink), ref _sellGL, "SellGL", value); object nv = this.SellGL; OnPropertyChanged("SellGL", ov, nv); } } }

        private SalesGLCodeLink _sellGL;

        [DoubleEditor(Visible = Visible.Default)]
        [EditorSequence(12)]
        public double PercentComplete { get { return GetValue<double>(typeof(double), ref _percentComplete, "PercentComplete"); } set { if (_percentComplete != value) { object ov = this.PercentComplete; SetValue<double>(typeof(double), ref _percentComplete, "PercentComplete", value); object nv = this.PercentComplete; OnPropertyChanged("PercentComplete", ov, nv); } } }

        private double _percentComplete;

        [CurrencyEditor(Visible = Visible.Default, Summary = Summary.Sum)]
        [EditorSequence(13)]
        public double ClaimAmount { get { return GetValue<double>(typeof(double), ref _claimAmount, "ClaimAmount"); } set { if (_claimAmount != value) { object ov = this.ClaimAmount; SetValue<double>(typeof(double), ref _claimAmount, "ClaimAmount", value); object nv = this.ClaimAmount; OnPropertyChanged("ClaimAmount", ov, nv); } } }

        private double _claimAmount;

        [MemoEditor(Visible = Visible.Default)]
        [EditorSequence(14)]
        public string Comment { get { return GetValue<string>(typeof(string), ref _comment, "Comment"); } set { if (!String.Equals(_comment, value)) { object ov = this.Comment; SetValue<string>(typeof(string), ref _comment, "Comment", value); object nv = this.Comment; OnPropertyChanged("Comment", ov, nv); } } }

        private string _comment;

        /// <summary>
        /// Builds the filter for the Scope lookup from the lines being edited. It needs only each
        /// line's invoice job ID.
        /// </summary>
        private class JobScopeLookup : LookupDefinitionGenerator<JobScope, InvoiceLine>
        {

            /// <summary>
            /// CoreUtils.FullGuid is used both as "no job found yet" and as an ID no scope should
            /// match. For example, lines on jobs A and A give "Job.ID is A and approved", while
            /// lines on A then B stop at B and return the FullGuid filter. A null array also
            /// returns the FullGuid filter. An empty array leaves job as FullGuid and filters on
            /// that job ID.
            /// </summary>
            public override Filter<JobScope> DefineFilter(InvoiceLine[] items)
            {
                if (items == null)
                    return FilterBuilder.IsEqualTo(Filter<JobScope>.Where(x => x.ID), CoreUtils.FullGuid);

                var job = CoreUtils.FullGuid;

                foreach (var item in items)
                {
                    // A line whose job ID is itself FullGuid leaves job unset, so the next line's
                    // job is taken instead.
                    if (job == CoreUtils.FullGuid)
                        job = item.Invoice.Job.ID;

                    // The first differing job ends the loop, because one scope cannot be offered
                    // for lines on different jobs.
                    if (item.Invoice.Job.ID != job)
                        return FilterBuilder.IsEqualTo(Filter<JobScope>.Where(x => x.ID), CoreUtils.FullGuid);
                }

                // The outer IsEqualTo(…, true) applies to the Status.Approved term added by And,
                // so only approved scopes of that job match.
                return
                    FilterBuilder.IsEqualTo(
                        FilterBuilder
                            .IsEqualTo(Filter<JobScope>.Where(x => x.Job.ID), job)
                            .And(x => x.Status.Approved),
                        true);
            }

            /// <summary>
            /// Declares the only line column DefineFilter reads. Any further field read there must
            /// be added here too, or it may not be loaded when the filter is built.
            /// </summary>
            public override Columns<InvoiceLine> DefineFilterColumns()
            {
                return Columns.None<InvoiceLine>().Add(x => x.Invoice.Job.ID);
            }
        }

        /// <summary>
        /// Sequence is the ordering value for the ISequenceable interface. It has no editor.
        /// </summary>
        [NullEditor]
        public long Sequence { get { return GetValue<long>(typeof(long), ref _sequence, "Sequence"); } set { if (_sequence != value) { object ov = this.Sequence; SetValue<long>(typeof(long), ref _sequence, "Sequence", value); object nv = this.Sequence; OnPropertyChanged("Sequence", ov, nv); } } }

        private long _sequence;

        /// <summary>
        /// Defaults are written to the backing fields directly, so no change events fire. Comment
        /// starts empty rather than null, and Quantity starts at 1.
        /// </summary>
        public InvoiceLine()
        {
            _comment = "";
            _quantity = 1;
        }
    }

    /// <summary>
    /// A reference to an InvoiceLine that carries its ExTax alongside the ID.
    /// </summary>
    public class InvoiceLineLink : EntityLink<InvoiceLine>
    {
        [NullEditor]
        public override System.Guid ID { get { return GetValue<System.Guid>(typeof(System.Guid), ref _id, "ID"); } set { if (_id != value) { object ov = this.ID; SetValue<System.Guid>(typeof(System.Guid), ref _id, "ID", value); object nv = this.ID; OnPropertyChanged("ID", ov, nv); } } }

        private System.Guid _id;

        [CurrencyEditor(Editable = Editable.Hidden, Visible = Visible.Default)]
        public double ExTax { get { return GetValue<double>(typeof(double), ref _exTax, "ExTax"); } set { if (_exTax != value) { object ov = this.ExTax; SetValue<double>(typeof(double), ref _exTax, "ExTax", value); object nv = this.ExTax; OnPropertyChanged("ExTax", ov, nv); } } }

        private double _exTax;
    }
}
