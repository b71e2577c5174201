/*
 * Defines a supplier record as an Entity whose public properties each wrap a private backing field
 * in the same way. Reads go through GetValue. Writes return early when the value is unchanged;
 * otherwise they capture the old value, store the new one through SetValue and raise
 * OnPropertyChanged with both values. Attributes on each property set its editor kind, its order
 * and its group, and tie the four running totals to named aggregate and formula types. The other
 * properties hold contact details, links to category, status, stock location, currency and payment
 * terms, two addresses, posting state and a problem record. No call order is needed, and the
 * constructor only seeds two strings.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.ComponentModel;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Besides the persistence and import/export interfaces, the class declares IPostableFragment
    /// both plainly and for Bill and PurchaseOrder, and declares IProblems&lt;ManagedProblem&gt;,
    /// whose type argument matches the Problem property declared below.
    /// </summary>
    [UserTracking(typeof(Bill))]
    public class Supplier : Entity, IPersistent, IRemotable, ILicense<CoreLicense>, IExportable, IImportable, IMergeable, IPostable, IPostableFragment, IPostableFragment<Bill>, IPostableFragment<PurchaseOrder>, IProblems<ManagedProblem>
    {
        /// <summary>
        /// Each getter passes its field by ref to GetValue, so reading a field directly skips the
        /// GetValue call that a property read goes through.
        /// </summary>
        private string code;
        private string name;
        private string abn;
        private string email;
        private string telephone;
        /// <summary>
        /// Link fields hold references to other records, not the records themselves; their setters
        /// compare with object.Equals, so whether two links count as equal depends on the link
        /// type's own Equals.
        /// </summary>
        private SupplierStockLocationLink defaultLocation;
        private SupplierCategoryLink category;
        private SupplierStatusLink supplierStatus;
        private Address delivery;
        private Address postal;
        private ForeignCurrencyLink currency;
        private PaymentTermsLink terms;
        /// <summary>
        /// The four totals are doubles whose setters compare with ==, so 0.1 + 0.2 against 0.3
        /// counts as a change; since NaN never equals itself, assigning NaN always passes the guard
        /// and raises a change event.
        /// </summary>
        private double orderBalance;
        private double totalBills;
        private double totalPayments;
        private double balance;
        /// <summary>
        /// These four fields hold posting state; their setters use this directly instead of the
        /// local alias the other setters declare, with the same effect.
        /// </summary>
        private DateTime posted;
        private PostedStatus postedStatus;
        private string postedNote;
        private string postedReference;
        private ManagedProblem problem;

        /// <summary>
        /// The ordinal check returns early, so no event fires for an equal value, and "abc" to
        /// "ABC" counts as a change. The old value is read through the getter before SetValue and
        /// the new value after it, so OnPropertyChanged receives what the getter reports rather
        /// than the raw field.
        /// </summary>
        [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
        [EditorSequence(1)]
        public string Code { get => GetValue<string>(typeof(string), ref code, nameof(Code)); set { Supplier x = this; if (string.Equals(this.code, value, StringComparison.Ordinal)) return; object _oldValue = x.Code; this.SetValue<string>(typeof(string), ref this.code, nameof(Code), value); object _newValue = x.Code; this.OnPropertyChanged(nameof(Code), _oldValue, _newValue); } }

        [TextBoxEditor]
        [EditorSequence(2)]
        public string Name { get => GetValue<string>(typeof(string), ref name, nameof(Name)); set { Supplier x = this; if (string.Equals(this.name, value, StringComparison.Ordinal)) return; object _oldValue = x.Name; this.SetValue<string>(typeof(string), ref this.name, nameof(Name), value); object _newValue = x.Name; this.OnPropertyChanged(nameof(Name), _oldValue, _newValue); } }

        /// <summary>
        /// ABN has an order position but no editor attribute, unlike the text properties around it.
        /// </summary>
        [EditorSequence(3)]
        public string ABN { get => GetValue<string>(typeof(string), ref abn, nameof(ABN)); set { Supplier x = this; if (string.Equals(this.abn, value, StringComparison.Ordinal)) return; object _oldValue = x.ABN; this.SetValue<string>(typeof(string), ref this.abn, nameof(ABN), value); object _newValue = x.ABN; this.OnPropertyChanged(nameof(ABN), _oldValue, _newValue); } }

        [TextBoxEditor]
        [EditorSequence(4)]
        public string Email { get => GetValue<string>(typeof(string), ref email, nameof(Email)); set { Supplier x = this; if (string.Equals(this.email, value, StringComparison.Ordinal)) return; object _oldValue = x.Email; this.SetValue<string>(typeof(string), ref this.email, nameof(Email), value); object _newValue = x.Email; this.OnPropertyChanged(nameof(Email), _oldValue, _newValue); } }

        [TextBoxEditor]
        [EditorSequence(5)]
        public string Telephone { get => GetValue<string>(typeof(string), ref telephone, nameof(Telephone)); set { Supplier x = this; if (string.Equals(this.telephone, value, StringComparison.Ordinal)) return; object _oldValue = x.Telephone; this.SetValue<string>(typeof(string), ref this.telephone, nameof(Telephone), value); object _newValue = x.Telephone; this.OnPropertyChanged(nameof(Telephone), _oldValue, _newValue); } }

        /// <summary>
        /// DefaultLocation, Category and SupplierStatus continue the ungrouped positions 6 to 8
        /// after the five text fields.
        /// </summary>
        [EditorSequence(6)]
        public SupplierStockLocationLink DefaultLocation { get => GetValue<SupplierStockLocationLink>(typeof(SupplierStockLocationLink), ref defaultLocation, nameof(DefaultLocation)); set { Supplier x = this; if (object.Equals(this.defaultLocation, value)) return; object _oldValue = x.DefaultLocation; this.SetValue<SupplierStockLocationLink>(typeof(SupplierStockLocationLink), ref this.defaultLocation, nameof(DefaultLocation), value); object _newValue = x.DefaultLocation; this.OnPropertyChanged(nameof(DefaultLocation), _oldValue, _newValue); } }

        [EditorSequence(7)]
        public SupplierCategoryLink Category { get => GetValue<SupplierCategoryLink>(typeof(SupplierCategoryLink), ref category, nameof(Category)); set { Supplier x = this; if (object.Equals(this.category, value)) return; object _oldValue = x.Category; this.SetValue<SupplierCategoryLink>(typeof(SupplierCategoryLink), ref this.category, nameof(Category), value); object _newValue = x.Category; this.OnPropertyChanged(nameof(Category), _oldValue, _newValue); } }

        [EditorSequence(8)]
        public SupplierStatusLink SupplierStatus { get => GetValue<SupplierStatusLink>(typeof(SupplierStatusLink), ref supplierStatus, nameof(SupplierStatus)); set { Supplier x = this; if (object.Equals(this.supplierStatus, value)) return; object _oldValue = x.SupplierStatus; this.SetValue<SupplierStatusLink>(typeof(SupplierStatusLink), ref this.supplierStatus, nameof(SupplierStatus), value); object _newValue = x.SupplierStatus; this.OnPropertyChanged(nameof(SupplierStatus), _oldValue, _newValue); } }

        /// <summary>
        /// Here EditorSequence takes a group name as well as a position, placing Delivery and the
        /// Accounts properties in named groups; AddressEditor(true) is given only to Delivery, not
        /// to Postal.
        /// </summary>
        [EditorSequence("Delivery", 1)]
        [AddressEditor(true)]
        public Address Delivery { get => GetValue<Address>(typeof(Address), ref delivery, nameof(Delivery)); set { Supplier x = this; if (object.Equals(this.delivery, value)) return; object _oldValue = x.Delivery; this.SetValue<Address>(typeof(Address), ref this.delivery, nameof(Delivery), value); object _newValue = x.Delivery; this.OnPropertyChanged(nameof(Delivery), _oldValue, _newValue); } }

        [EditorSequence("Accounts", 2)]
        public Address Postal { get => GetValue<Address>(typeof(Address), ref postal, nameof(Postal)); set { Supplier x = this; if (object.Equals(this.postal, value)) return; object _oldValue = x.Postal; this.SetValue<Address>(typeof(Address), ref this.postal, nameof(Postal), value); object _newValue = x.Postal; this.OnPropertyChanged(nameof(Postal), _oldValue, _newValue); } }

        [EditorSequence("Accounts", 3)]
        public ForeignCurrencyLink Currency { get => GetValue<ForeignCurrencyLink>(typeof(ForeignCurrencyLink), ref currency, nameof(Currency)); set { Supplier x = this; if (object.Equals(this.currency, value)) return; object _oldValue = x.Currency; this.SetValue<ForeignCurrencyLink>(typeof(ForeignCurrencyLink), ref this.currency, nameof(Currency), value); object _newValue = x.Currency; this.OnPropertyChanged(nameof(Currency), _oldValue, _newValue); } }

        /// <summary>
        /// The lookup used for terms is set explicitly to AccountsPayablePaymentTermsLookup closed
        /// over Supplier.
        /// </summary>
        [EditorSequence("Accounts", 4)]
        [LookupDefinition(typeof(AccountsPayablePaymentTermsLookup<Supplier>))]
        public PaymentTermsLink Terms { get => GetValue<PaymentTermsLink>(typeof(PaymentTermsLink), ref terms, nameof(Terms)); set { Supplier x = this; if (object.Equals(this.terms, value)) return; object _oldValue = x.Terms; this.SetValue<PaymentTermsLink>(typeof(PaymentTermsLink), ref this.terms, nameof(Terms), value); object _newValue = x.Terms; this.OnPropertyChanged(nameof(Terms), _oldValue, _newValue); } }

        /// <summary>
        /// OrderBalance, TotalBills and TotalPayments each name their own Aggregate type, and
        /// Balance below names a Formula type; all four set Editable.Hidden and Summary.Sum in
        /// their CurrencyEditor.
        /// </summary>
        [EditorSequence("Accounts", 5)]
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        [Aggregate(typeof(SupplierOrderBalance))]
        public double OrderBalance { get => GetValue<double>(typeof(double), ref orderBalance, nameof(OrderBalance)); set { Supplier x = this; if (value == this.orderBalance) return; object _oldValue = x.OrderBalance; this.SetValue<double>(typeof(double), ref this.orderBalance, nameof(OrderBalance), value); object _newValue = x.OrderBalance; this.OnPropertyChanged(nameof(OrderBalance), _oldValue, _newValue); } }

        [EditorSequence("Accounts", 6)]
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        [Aggregate(typeof(SupplierTotalBills))]
        public double TotalBills { get => GetValue<double>(typeof(double), ref totalBills, nameof(TotalBills)); set { Supplier x = this; if (value == this.totalBills) return; object _oldValue = x.TotalBills; this.SetValue<double>(typeof(double), ref this.totalBills, nameof(TotalBills), value); object _newValue = x.TotalBills; this.OnPropertyChanged(nameof(TotalBills), _oldValue, _newValue); } }

        [EditorSequence("Accounts", 7)]
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        [Aggregate(typeof(SupplierTotalPayments))]
        public double TotalPayments { get => GetValue<double>(typeof(double), ref totalPayments, nameof(TotalPayments)); set { Supplier x = this; if (value == this.totalPayments) return; object _oldValue = x.TotalPayments; this.SetValue<double>(typeof(double), ref this.totalPayments, nameof(TotalPayments), value); object _newValue = x.TotalPayments; this.OnPropertyChanged(nameof(TotalPayments), _oldValue, _newValue); } }

        /// <summary>
        /// Although Balance is tied to a formula type, its setter is still public and uses the same
        /// guard, so any assigned value that differs raises the usual change event.
        /// </summary>
        [EditorSequence("Accounts", 8)]
        [CurrencyEditor(Editable = Editable.Hidden, Summary = Summary.Sum)]
        [Formula(typeof(SupplierBalance))]
        public double Balance { get => GetValue<double>(typeof(double), ref balance, nameof(Balance)); set { Supplier x = this; if (value == this.balance) return; object _oldValue = x.Balance; this.SetValue<double>(typeof(double), ref this.balance, nameof(Balance), value); object _newValue = x.Balance; this.OnPropertyChanged(nameof(Balance), _oldValue, _newValue); } }

        [NullEditor]
        public DateTime Posted { get => GetValue<DateTime>(typeof(DateTime), ref posted, nameof(Posted)); set { if (DateTime.Equals(this.posted, value)) return; object _oldValue = this.Posted; this.SetValue<DateTime>(typeof(DateTime), ref this.posted, nameof(Posted), value); object _newValue = this.Posted; this.OnPropertyChanged(nameof(Posted), _oldValue, _newValue); } }

        /// <summary>
        /// PostedStatus is the only posting field marked RequiredColumn, and its guard compares
        /// PostedStatus values with ==.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public PostedStatus PostedStatus { get => GetValue<PostedStatus>(typeof(PostedStatus), ref postedStatus, nameof(PostedStatus)); set { if (this.postedStatus == value) return; object _oldValue = this.PostedStatus; this.SetValue<PostedStatus>(typeof(PostedStatus), ref this.postedStatus, nameof(PostedStatus), value); object _newValue = this.PostedStatus; this.OnPropertyChanged(nameof(PostedStatus), _oldValue, _newValue); } }

        [NullEditor]
        public string PostedNote { get => GetValue<string>(typeof(string), ref postedNote, nameof(PostedNote)); set { if (string.Equals(this.postedNote, value, StringComparison.Ordinal)) return; object _oldValue = this.PostedNote; this.SetValue<string>(typeof(string), ref this.postedNote, nameof(PostedNote), value); object _newValue = this.PostedNote; this.OnPropertyChanged(nameof(PostedNote), _oldValue, _newValue); } }

        [NullEditor]
        public string PostedReference { get => GetValue<string>(typeof(string), ref postedReference, nameof(PostedReference)); set { if (string.Equals(this.postedReference, value, StringComparison.Ordinal)) return; object _oldValue = this.PostedReference; this.SetValue<string>(typeof(string), ref this.postedReference, nameof(PostedReference), value); object _newValue = this.PostedReference; this.OnPropertyChanged(nameof(PostedReference), _oldValue, _newValue); } }

        /// <summary>
        /// Problem is the single property placed in the "Issues" group, at position 1.
        /// </summary>
        [EditorSequence("Issues", 1)]
        public ManagedProblem Problem { get => GetValue<ManagedProblem>(typeof(ManagedProblem), ref problem, nameof(Problem)); set { if (object.Equals(this.problem, value)) return; object _oldValue = this.Problem; this.SetValue<ManagedProblem>(typeof(ManagedProblem), ref this.problem, nameof(Problem), value); object _newValue = this.Problem; this.OnPropertyChanged(nameof(Problem), _oldValue, _newValue); } }

        /// <summary>
        /// Code "S001" and Name "Timber Supply" give "S001: Timber Supply"; string.Format prints a
        /// null argument as empty, so a null Name gives "S001: ".
        /// </summary>
        public override string ToString() => string.Format("{0}: {1}", this.Code, this.Name);

        /// <summary>
        /// The chained assignment sets email to "" and then telephone to that result; no other
        /// field is set here, so Code and Name start unset.
        /// </summary>
        public Supplier() => this.telephone = this.email = "";
    }

}
