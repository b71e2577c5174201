/*
 * A reference to an Invoice that carries, besides its ID, the job, number, type, date,
 * description, balance and customer, plus posting fields: posted date, status, note and reference.
 * Setters follow the same pattern as the entity: GetValue and SetValue with a change event only on
 * a differing value. Job and Customer also raise events for their obsolete alias properties.
 * InvoiceLookups defines how invoices are offered for selection: four columns, no filter, sorted
 * by number.
 */
using System;
using System.ComponentModel;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    /// <summary>
    /// Implements IPostable and IPostableFragment through the Posted, PostedStatus, PostedNote and
    /// PostedReference properties below.
    /// </summary>
    public class InvoiceLink : EntityLink<Invoice>, IPostable, IPostableFragment
    {
        /// <summary>
        /// The ID is edited through a popup that picks an Invoice.
        /// </summary>
        [PopupEditor(typeof(Invoice))]
        public override Guid ID { get { return GetValue<Guid>(typeof(Guid), ref _id, "ID"); } set { if (_id != value) { object ov = this.ID; SetValue<Guid>(typeof(Guid), ref _id, "ID", value); object nv = this.ID; OnPropertyChanged("ID", ov, nv); } } }

        private Guid _id;

        /// <summary>
        /// JobLink's getter returns Job, so this setter records JobLink's old and new values around
        /// SetValue and raises JobLink's change before Job's. InvoiceLine's scope lookup reads
        /// Invoice.Job.ID from this property.
        /// </summary>
        [NullEditor]
        public JobLink Job { get { return GetValue<JobLink>(typeof(JobLink), ref _job, "Job"); } set { if (!object.Equals(_job, value)) { object ov1 = this.Job; object ov2 = this.JobLink; SetValue<JobLink>(typeof(JobLink), ref _job, "Job", value); object nv2 = this.JobLink; OnPropertyChanged("JobLink", ov2, nv2); object nv1 = this.Job; OnPropertyChanged("Job", ov1, nv1); } } }

        private JobLink _job;

        /// <summary>
        /// Reads return Job, and ObsoleteProperty names Job as the replacement.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Job"), ObsoleteProperty(nameof(Job))]
        public JobLink JobLink { get { return Job; } set { if (!object.Equals(this.JobLink, value)) { object ov = this.JobLink; object nv = this.JobLink; OnPropertyChanged("JobLink", ov, nv); } } }


        /// <summary>
        /// Number is hidden from both display and editing, yet InvoiceLookups lists it as a column
        /// and sorts by it.
        /// </summary>
        [IntegerEditor(Visible = Visible.Hidden, Editable = Editable.Hidden)]
        public int Number { get { return GetValue<int>(typeof(int), ref _number, "Number"); } set { if (_number != value) { object ov = this.Number; SetValue<int>(typeof(int), ref _number, "Number", value); object nv = this.Number; OnPropertyChanged("Number", ov, nv); } } }

        private int _number;

        /// <summary>
        /// Type is held as an InvoiceType value and has no editor.
        /// </summary>
        [NullEditor]
        public InvoiceType Type { get { return GetValue<InvoiceType>(typeof(InvoiceType), ref _type, "Type"); } set { if (_type != value) { object ov = this.Type; SetValue<InvoiceType>(typeof(InvoiceType), ref _type, "Type", value); object nv = this.Type; OnPropertyChanged("Type", ov, nv); } } }

        private InvoiceType _type;

        /// <summary>
        /// Date, Description and Balance are visible by default but not editable here.
        /// </summary>
        [DateEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public DateTime Date { get { return GetValue<DateTime>(typeof(DateTime), ref _date, "Date"); } set { if (!DateTime.Equals(_date, value)) { object ov = this.Date; SetValue<DateTime>(typeof(DateTime), ref _date, "Date", value); object nv = this.Date; OnPropertyChanged("Date", ov, nv); } } }

        private DateTime _date;

        [TextBoxEditor(Editable = Editable.Hidden, Visible = Visible.Default)]
        public string Description { get { return GetValue<string>(typeof(string), ref _description, "Description"); } set { if (!String.Equals(_description, value)) { object ov = this.Description; SetValue<string>(typeof(string), ref _description, "Description", value); object nv = this.Description; OnPropertyChanged("Description", ov, nv); } } }

        private string _description;

        /// <summary>
        /// This is the same field InvoiceLookups shows when choosing an invoice.
        /// </summary>
        [CurrencyEditor(Visible = Visible.Default, Editable = Editable.Hidden)]
        public double Balance { get { return GetValue<double>(typeof(double), ref _balance, "Balance"); } set { if (_balance != value) { object ov = this.Balance; SetValue<double>(typeof(double), ref _balance, "Balance", value); object nv = this.Balance; OnPropertyChanged("Balance", ov, nv); } } }

        private double _balance;

        /// <summary>
        /// Raises CustomerLink's change before Customer's, using values captured before and after
        /// SetValue, because the alias getter returns Customer.
        /// </summary>
        [NullEditor]
        public CustomerLink Customer { get { return GetValue<CustomerLink>(typeof(CustomerLink), ref _customer, "Customer"); } set { if (!object.Equals(_customer, value)) { object ov1 = this.Customer; object ov2 = this.CustomerLink; SetValue<CustomerLink>(typeof(CustomerLink), ref _customer, "Customer", value); object nv2 = this.CustomerLink; OnPropertyChanged("CustomerLink", ov2, nv2); object nv1 = this.Customer; OnPropertyChanged("Customer", ov1, nv1); } } }

        private CustomerLink _customer;

        /// <summary>
        /// Reads return Customer, and ObsoleteProperty names Customer as the replacement.
        /// </summary>
        [NullEditor]
        [Obsolete("Replaced with Customer"), ObsoleteProperty(nameof(Customer))]
        public CustomerLink CustomerLink { get { return Customer; } set { if (!object.Equals(this.CustomerLink, value)) { object ov = this.CustomerLink; object nv = this.CustomerLink; OnPropertyChanged("CustomerLink", ov, nv); } } }

        /// <summary>
        /// Posted, PostedStatus, PostedNote and PostedReference hold posting state and have no
        /// editor.
        /// </summary>
        [NullEditor]
        public DateTime Posted { get { return GetValue<DateTime>(typeof(DateTime), ref _posted, "Posted"); } set { if (!DateTime.Equals(_posted, value)) { object ov = this.Posted; SetValue<DateTime>(typeof(DateTime), ref _posted, "Posted", value); object nv = this.Posted; OnPropertyChanged("Posted", ov, nv); } } }

        private DateTime _posted;

        [NullEditor]
        public PostedStatus PostedStatus { get { return GetValue<PostedStatus>(typeof(PostedStatus), ref _postedStatus, "PostedStatus"); } set { if (_postedStatus != value) { object ov = this.PostedStatus; SetValue<PostedStatus>(typeof(PostedStatus), ref _postedStatus, "PostedStatus", value); object nv = this.PostedStatus; OnPropertyChanged("PostedStatus", ov, nv); } } }

        private PostedStatus _postedStatus;

        [NullEditor]
        public string PostedNote { get { return GetValue<string>(typeof(string), ref _postedNote, "PostedNote"); } set { if (!String.Equals(_postedNote, value)) { object ov = this.PostedNote; SetValue<string>(typeof(string), ref _postedNote, "PostedNote", value); object nv = this.PostedNote; OnPropertyChanged("PostedNote", ov, nv); } } }

        private string _postedNote;

        [NullEditor]
        public string PostedReference { get { return GetValue<string>(typeof(string), ref _postedReference, "PostedReference"); } set { if (!String.Equals(_postedReference, value)) { object ov = this.PostedReference; SetValue<string>(typeof(string), ref _postedReference, "PostedReference", value); object nv = this.PostedReference; OnPropertyChanged("PostedReference", ov, nv); } } }

        private string _postedReference;
    }

    /// <summary>
    /// Defines how invoices appear when picked from a lookup.
    /// </summary>
    public class InvoiceLookups : EntityLookup<Invoice>
    {

        /// <summary>
        /// The shown columns are ID, Number, the customer's name and Balance. Customer.Name is
        /// reached through the Customer link.
        /// </summary>
        public override Columns<Invoice> DefineColumns()
        {
            return Columns.None<Invoice>().Add(
                x => x.ID,
                x => x.Number,
                x => x.Customer.Name,
                x => x.Balance
                );
        }

        /// <summary>
        /// Returning null applies no filter, so every invoice the caller can see is offered.
        /// </summary>
        public override Filter<Invoice> DefineFilter()
        {
            return null;
        }

        /// <summary>
        /// Invoices are listed in Number order.
        /// </summary>
        public override SortOrder<Invoice> DefineSortOrder()
        {
            return new SortOrder<Invoice>(x => x.Number);
        }
    }
}
