/*
 * Defines the Quote entity: change-tracked properties, three totals summed from the quote's
 * default proposals, string auto-numbering, and a contact lookup limited to the quote's customer.
 * Each property reads through GetValue and writes through SetValue, then raises OnPropertyChanged
 * with the old and new values. Init hooks the customer's account and delivery sub-objects, so
 * edits there are copied into Account and SiteAddress. The static constructor registers the
 * default columns once for the type.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace Selnoto.Classes;

/// <summary>
/// Quote entity; its IStringAutoIncrement members below supply the numbering rules, and its editor
/// attributes set the form layout.
/// </summary>
[UserTracking("Quote Management")]
public class Quote : Entity, IRemotable, IPersistent, IStringAutoIncrement<Quote>, ILicense<QuotesManagementLicense>, IDataEntryInstance
{
    private string _number;

    /// <summary>
    /// Main-form fields are ordered by EditorSequence 0 to 11; the "Management" and "Notes" groups
    /// restart their own numbering at 1.
    /// </summary>
    [UniqueCodeEditor(Visible = Visible.Default, Editable = Editable.Enabled)]
    [EditorSequence(0)]
    public string Number
    {
        get => GetValue<string>(ref _number, nameof(Number));
        set
        {
            // Every setter follows one pattern: return early on an equal value so no change event
            // fires, store through SetValue (which returns the prior value), then raise
            // OnPropertyChanged with that prior value and the value now read back.
            if (_number == value) return;
            var before = Number;
            var old = SetValue(value, ref _number, nameof(Number), returnsBefore: true);
            OnPropertyChanged(nameof(Number), old, Number);
        }
    }

    private string _title;

    [TextBoxEditor]
    [EditorSequence(1)]
    public string Title
    {
        get => GetValue<string>(ref _title, nameof(Title));
        set
        {
            if (_title == value) return;
            var before = Title;
            var old = SetValue(value, ref _title, nameof(Title), returnsBefore: true);
            OnPropertyChanged(nameof(Title), old, Title);
        }
    }

    private CustomerLink _customer;

    [EditorSequence(2)]
    public CustomerLink Customer
    {
        get => GetValue<CustomerLink>(ref _customer, nameof(Customer));
        set
        {
            // The static Equals tolerates null on either side, so clearing a link that is already
            // null is a no-op.
            if (Equals(_customer, value)) return;
            var before = Customer;
            var old = SetValue(value, ref _customer, nameof(Customer));
            OnPropertyChanged(nameof(Customer), old, Customer);
        }
    }

    private ContactLink _contact;

    [EditorSequence(3)]
    [LookupDefinition(typeof(ContactLookup))]
    public ContactLink Contact
    {
        get => GetValue<ContactLink>(ref _contact, nameof(Contact));
        set
        {
            if (Equals(_contact, value)) return;
            var before = Contact;
            var old = SetValue(value, ref _contact, nameof(Contact));
            OnPropertyChanged(nameof(Contact), old, Contact);
        }
    }

    private class ContactLookup : LookupDefinitionGenerator<Contact, Quote>
    {
        /// <summary>
        /// Only the first quote's Customer drives the filter, even when several quotes are passed.
        /// Null or empty input, an invalid customer, or a customer with no contacts all fall back
        /// to a single-ID filter on CoreUtils.FullGuid instead of an unrestricted list.
        /// </summary>
        public override Filter<Contact> DefineFilter(Quote[] items)
        {
            if (items == null || !items.Any()) return FilterBuilder.IsEqualTo<Contact, Guid>(Filter<Contact>.Where(x => x.ID), CoreUtils.FullGuid);
            var customer = items.First().Customer;
            if (!customer.IsValid()) return FilterBuilder.IsEqualTo<Contact, Guid>(Filter<Contact>.Where(x => x.ID), CoreUtils.FullGuid);
            // Fetches only the Contact.ID column of the CustomerContact rows for this customer, so
            // the result is a plain list of IDs for InList. For example, two linked contacts give
            // an InList filter over those two IDs.
            var contacts = new Client<CustomerContact>()
                .Query(
                    FilterBuilder.IsEqualTo<CustomerContact, Guid>(Filter<CustomerContact>.Where(x => x.Customer.ID), customer.ID), 
                    Columns.None<CustomerContact>().Add(x => x.Contact.ID)
                ).Rows.Select(x => x.Get<CustomerContact, Guid>(c => c.Contact.ID, true));
            if (!contacts.Any()) return FilterBuilder.IsEqualTo<Contact, Guid>(Filter<Contact>.Where(x => x.ID), CoreUtils.FullGuid);
            return FilterBuilder.InList<Contact, Guid>(Filter<Contact>.Where(x => x.ID), contacts.ToArray());
        }

        /// <summary>
        /// Declares Customer.ID as the one Quote column that DefineFilter reads, so that value must
        /// be available when the lookup is built.
        /// </summary>
        public override Columns<Quote> DefineFilterColumns()
        {
            return Columns.None<Quote>().Add(x => x.Customer.ID);
        }
    }

    private Address _siteAddress;

    [EditorSequence(4)]
    public Address SiteAddress
    {
        get => GetValue<Address>(ref _siteAddress, nameof(SiteAddress));
        set
        {
            if (Equals(_siteAddress, value)) return;
            var before = SiteAddress;
            var old = SetValue(value, ref _siteAddress, nameof(SiteAddress));
            OnPropertyChanged(nameof(SiteAddress), old, SiteAddress);
        }
    }

    private string _requestDetails;

    [EditorSequence(5)]
    [MemoEditor]
    public string Request
    {
        get => GetValue<string>(ref _requestDetails, nameof(Request));
        set
        {
            if (_requestDetails == value) return;
            var before = Request;
            var old = SetValue(value, ref _requestDetails, nameof(Request), returnsBefore: true);
            OnPropertyChanged(nameof(Request), old, Request);
        }
    }

    private AccountLink _account;

    [EditorSequence(6)]
    public AccountLink Account
    {
        get => GetValue<AccountLink>(ref _account, nameof(Account));
        set
        {
            if (Equals(_account, value)) return;
            var before = Account;
            var old = SetValue(value, ref _account, nameof(Account));
            OnPropertyChanged(nameof(Account), old, Account);
        }
    }

    private double _exTax;

    [DoubleEditor(Editable = Editable.Hidden)]
    [EditorSequence(7)]
    [ComplexFormula(typeof(ExTaxAggregate))]
    public double ExTax
    {
        get => GetValue<double>(ref _exTax, nameof(ExTax));
        set
        {
            if (_exTax == value) return;
            var before = ExTax;
            var old = SetValue(value, ref _exTax, nameof(ExTax));
            OnPropertyChanged(nameof(ExTax), old, ExTax);
        }
    }

    /// <summary>
    /// Builds a formula that sums one QuoteProposal property over the proposals whose Quote.ID
    /// matches this quote's ID and whose Default flag is true. For example, a default proposal with
    /// ExTax 100 and a non-default one with ExTax 50 give ExTax 100, while two default proposals of
    /// 100 and 40 give 140.
    /// </summary>
    private abstract class ProposalAggregate<TProperty> : ComplexFormulaGenerator<Quote, TProperty>
    {
        /// <summary>
        /// Each subclass supplies only this expression, so ExTax, Tax and IncTax share one filter
        /// and link.
        /// </summary>
        protected abstract System.Linq.Expressions.Expression<Func<QuoteProposal, TProperty>> ProposalProperty { get; }
        
        public override IComplexFormulaNode<Quote, TProperty> GetFormula()
        {
            return 
                Aggregate(AggregateCalculation.Sum, x => x.Property(ProposalProperty), FilterBuilder.IsEqualTo<QuoteProposal, bool>(Filter<QuoteProposal>.Where(x => x.Default), true))
                    .WithLink(x => x.Quote.ID, x => x.ID);
        }
    }
    
    private class ExTaxAggregate : ProposalAggregate<double>
    {
        /// <summary>
        /// Editable.Hidden on ExTax, Tax and IncTax keeps these aggregated totals out of editing.
        /// </summary>
        protected override System.Linq.Expressions.Expression<Func<QuoteProposal, double>> ProposalProperty => x => x.ExTax;
    }

    private double _tax;
    [DoubleEditor(Editable = Editable.Hidden)]
    [EditorSequence(8)]
    [ComplexFormula(typeof(TaxAggregate))]
    public double Tax
    {
        get => GetValue<double>(ref _tax, nameof(Tax));
        set
        {
            if (_tax == value) return;
            var before = Tax;
            var old = SetValue(value, ref _tax, nameof(Tax));
            OnPropertyChanged(nameof(Tax), old, Tax);
        }
    }
    private class TaxAggregate : ProposalAggregate<double>
    {
        protected override System.Linq.Expressions.Expression<Func<QuoteProposal, double>> ProposalProperty => x => x.Tax;
    }

    private double _incTax;
    [DoubleEditor(Editable = Editable.Hidden)]
    [EditorSequence(9)]
    [ComplexFormula(typeof(IncTaxAggregate))]
    public double IncTax
    {
        get => GetValue<double>(ref _incTax, nameof(IncTax));
        set
        {
            if (_incTax == value) return;
            var before = IncTax;
            var old = SetValue(value, ref _incTax, nameof(IncTax));
            OnPropertyChanged(nameof(IncTax), old, IncTax);
        }
    }
    private class IncTaxAggregate : ProposalAggregate<double>
    {
        protected override System.Linq.Expressions.Expression<Func<QuoteProposal, double>> ProposalProperty => x => x.IncTax;
    }

    private QuoteStatusLink _status;

    [EditorSequence(10)]
    public QuoteStatusLink Status
    {
        get => GetValue<QuoteStatusLink>(ref _status, nameof(Status));
        set
        {
            if (Equals(_status, value)) return;
            var before = Status;
            var old = SetValue(value, ref _status, nameof(Status));
            OnPropertyChanged(nameof(Status), old, Status);
        }
    }

    private JobLink _job;

    [EditorSequence(11)]
    [Obsolete("Replaced with Job.Quote")]
    public JobLink Job
    {
        get => GetValue<JobLink>(ref _job, nameof(Job));
        set
        {
            if (Equals(_job, value)) return;
            var before = Job;
            var old = SetValue(value, ref _job, nameof(Job));
            OnPropertyChanged(nameof(Job), old, Job);
        }
    }

    private DateTime _dataEntered;

    [TimestampEditor]
    [EditorSequence("Management", 1)]
    public DateTime DataEntered
    {
        get => GetValue<DateTime>(ref _dataEntered, nameof(DataEntered));
        set
        {
            if (DataEntered == value) return;
            var before = DataEntered;
            var old = SetValue(value, ref _dataEntered, nameof(DataEntered));
            OnPropertyChanged(nameof(DataEntered), old, DataEntered);
        }
    }

    private DateTime _receivedDate;

    [DateEditor]
    [EditorSequence("Management", 2)]
    public DateTime ReceivedDate
    {
        get => GetValue<DateTime>(ref _receivedDate, nameof(ReceivedDate));
        set
        {
            if (_receivedDate == value) return;
            var before = ReceivedDate;
            var old = SetValue(value, ref _receivedDate, nameof(ReceivedDate));
            OnPropertyChanged(nameof(ReceivedDate), old, ReceivedDate);
        }
    }

    private DateTime _dueDate;

    [DateEditor]
    [EditorSequence("Management", 3)]
    public DateTime DueDate
    {
        get => GetValue<DateTime>(ref _dueDate, nameof(DueDate));
        set
        {
            if (_dueDate == value) return;
            var before = DueDate;
            var old = SetValue(value, ref _dueDate, nameof(DueDate));
            OnPropertyChanged(nameof(DueDate), old, DueDate);
        }
    }

    private DateTime _quoteDate;

    [DateEditor]
    [EditorSequence("Management", 4)]
    public DateTime QuoteDate
    {
        get => GetValue<DateTime>(ref _quoteDate, nameof(QuoteDate));
        set
        {
            if (_quoteDate == value) return;
            var before = QuoteDate;
            var old = SetValue(value, ref _quoteDate, nameof(QuoteDate));
            OnPropertyChanged(nameof(QuoteDate), old, QuoteDate);
        }
    }

    private DateTime _archivedDate;

    [DateEditor]
    [EditorSequence("Management", 5)]
    public DateTime ArchivedDate
    {
        get => GetValue<DateTime>(ref _archivedDate, nameof(ArchivedDate));
        set
        {
            if (_archivedDate == value) return;
            var before = ArchivedDate;
            var old = SetValue(value, ref _archivedDate, nameof(ArchivedDate));
            OnPropertyChanged(nameof(ArchivedDate), old, ArchivedDate);
        }
    }

    private EmployeeLink _salesperson;

    [EditorSequence("Management", 6)]
    public EmployeeLink Salesperson
    {
        get => GetValue<EmployeeLink>(ref _salesperson, nameof(Salesperson));
        set
        {
            if (Equals(_salesperson, value)) return;
            var before = Salesperson;
            var old = SetValue(value, ref _salesperson, nameof(Salesperson));
            OnPropertyChanged(nameof(Salesperson), old, Salesperson);
        }
    }

    /// <summary>
    /// Static, so one prefix is shared by every Quote in the process; DoNotPersist and
    /// DoNotSerialize keep it out of storage and transport.
    /// </summary>
    [DoNotPersist]
    [DoNotSerialize]
    public static string NumberPrefix { get; set; } = null;

    /// <summary>
    /// Numbers are generated into Number; a null filter means no filter is applied to the
    /// auto-increment.
    /// </summary>
    public Expression<Func<Quote, string>> AutoIncrementField() => x => x.Number;
    public Filter<Quote> AutoIncrementFilter() => null;
    public string AutoIncrementPrefix()
    {
        return NumberPrefix;
    }
    /// <summary>
    /// Pads the counter to six digits: 42 becomes "000042", and 1234567 stays "1234567" because D6
    /// sets a minimum width only.
    /// </summary>
    public string AutoIncrementFormat() => "{0:D6}";
    /// <summary>
    /// The value the counter starts from.
    /// </summary>
    public int AutoIncrementDefault() => 1;

    private string[] _notes;
    [NotesEditor]
    [EditorSequence("Notes", 1)]
    public string[] Notes
    {
        get => GetValue<string[]>(ref _notes, nameof(Notes));
        set
        {
            // Arrays compare by reference here, so assigning a new array with the same contents
            // still counts as a change and raises the event.
            if (_notes == value) return;
            var before = Notes;
            var old = SetValue(value, ref _notes, nameof(Notes));
            OnPropertyChanged(nameof(Notes), old, Notes);
        }
    }

    /// <summary>
    /// base.Init runs first; the two subscriptions then dereference Customer, Customer.Account and
    /// Customer.Delivery, so all three must exist by this point.
    /// </summary>
    protected override void Init()
    {
        base.Init();
        // These handlers are attached to the sub-objects that Customer holds when Init runs.
        Customer.Account.PropertyEdited += Account_PropertyChanged;
        Customer.Delivery.PropertyEdited += Delivery_PropertyChanged;
    }


    private void Delivery_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // A null property name carries no single property to copy, so the event is ignored.
        if (e.PropertyName == null) return;
        // Copies the edited property by name from the customer's delivery address onto
        // SiteAddress. This relies on SiteAddress having a property of the same name, such as
        // Street to Street.
        var value = CoreUtils.GetPropertyValue(Customer.Delivery, e.PropertyName);
        CoreUtils.SetPropertyValue(SiteAddress, e.PropertyName, value);
    }

    private void Account_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only ID, Code and Name are mirrored into this quote's Account; edits to any other
        // account property leave it unchanged.
        switch (e.PropertyName)
        {
            case "ID":
                Account.ID = Customer.Account.ID;
                break;
            case "Code":
                Account.Code = Customer.Account.Code;
                break;
            case "Name":
                Account.Name = Customer.Account.Name;
                break;
        }
    }

    static Quote()
    {
        // Number, Title, customer code and status description form the default column set for
        // Quote.
        DefaultColumns.Add<Quote>(x => x.Number);
        DefaultColumns.Add<Quote>(x => x.Title);
        DefaultColumns.Add<Quote>(x => x.Customer.Code);
        DefaultColumns.Add<Quote>(x => x.Status.Description);
    }
}
