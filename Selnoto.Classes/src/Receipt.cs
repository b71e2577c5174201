/*
 * Defines a receipt record whose date, customer, receipt type, notes, reconciliation time, total
 * and posting fields are each kept in a private field. Each property backed by one of these fields
 * uses the same setter steps: compare with the field, return early when equal, read the old value
 * through the getter, store through SetValue, read the new value back and raise OnPropertyChanged
 * with both. Customer and ReceiptType also have obsolete alias properties whose getters forward to
 * them. Attributes on each property set editor order, visibility and editability.
 */
using System;
using System.Linq;

using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Invoice))]
    public class Receipt : Entity, IRemotable, IPersistent, ILicense<AccountsReceivableLicense>, IPostable, IPostableFragment
    {
        /// <summary>
        /// Starts at the current local date, so a new receipt is dated today until it is assigned.
        /// </summary>
        private DateTime date = DateTime.Today;

        [DateEditor(TodayVisible = true)]
        [EditorSequence(0)]
        public DateTime Date
        {
            get => GetValue(ref date);
            set
            {
                // Equal assignments return before any event is raised. The old and new values are
                // read through the getter, so the event reports what callers of Date see.
                if (DateTime.Equals(date, value))
                    return;

                var oldDate = Date;
                SetValue(ref date, value);
                var newDate = Date;

                OnPropertyChanged(nameof(Date), oldDate, newDate);
            }
        }

        private CustomerLink customer;

        [EditorSequence(1)]
        public CustomerLink Customer
        {
            get => GetValue(ref customer);
            set
            {
                if (Equals(customer, value))
                    return;

                // Both old values are taken before SetValue because CustomerLink reads through
                // Customer. After the store, the obsolete name is notified first and then
                // Customer.
                var oldValue = Customer;
                var oldValue2 = CustomerLink;
                SetValue(ref customer, value);
                OnPropertyChanged(nameof(CustomerLink), oldValue2, CustomerLink);
                OnPropertyChanged(nameof(Customer), oldValue, Customer);
            }
        }

        [Obsolete("Replaced by Customer")]
        [ObsoleteProperty(nameof(Customer))]
        public CustomerLink CustomerLink
        {
            // Forwards to Customer, so the alias always returns the current customer link.
            get => Customer;
            set
            {
                if (Equals(CustomerLink, value))
                    return;

                var oldValue = CustomerLink;
                OnPropertyChanged(nameof(CustomerLink), oldValue, CustomerLink);
            }
        }

        private ReceiptTypeLink receiptType;

        [EditorSequence(2)]
        public ReceiptTypeLink ReceiptType
        {
            get => GetValue(ref receiptType);
            set
            {
                if (Equals(receiptType, value))
                    return;

                // Same two-name notification as Customer. ReceiptTypeLink reads through
                // ReceiptType, so its old value has to be captured before the store.
                var oldValue = ReceiptType;
                var oldValue2 = ReceiptTypeLink;
                SetValue(ref receiptType, value);
                OnPropertyChanged(nameof(ReceiptTypeLink), oldValue2, ReceiptTypeLink);
                OnPropertyChanged(nameof(ReceiptType), oldValue, ReceiptType);
            }
        }

        [Obsolete("Replaced by ReceiptType")]
        [ObsoleteProperty(nameof(ReceiptType))]
        public ReceiptTypeLink ReceiptTypeLink
        {
            // Reads through ReceiptType, so both names report the same link.
            get => ReceiptType;
            set
            {
                if (Equals(ReceiptTypeLink, value))
                    return;

                var oldValue = ReceiptTypeLink;
                OnPropertyChanged(nameof(ReceiptTypeLink), oldValue, ReceiptTypeLink);
            }
        }

        private string notes;

        [MemoEditor(Visible = Visible.Hidden)]
        [EditorSequence(3)]
        public string Notes
        {
            get => GetValue(ref notes);
            set
            {
                // Ordinal comparison, so values that differ only by letter case still count as a
                // change and raise an event.
                if (string.Equals(notes, value, StringComparison.Ordinal))
                    return;

                var oldValue = Notes;
                SetValue(ref notes, value);
                var newValue = Notes;

                OnPropertyChanged(nameof(Notes), oldValue, newValue);
            }
        }

        private DateTime reconciled;

        [TimestampEditor(Visible = Visible.Hidden)]
        [EditorSequence(4)]
        public DateTime Reconciled
        {
            // The backing field has no initializer, so it starts at DateTime.MinValue until a
            // reconciliation time is assigned.
            get => GetValue(ref reconciled);
            set
            {
                if (DateTime.Equals(reconciled, value))
                    return;

                var oldValue = Reconciled;
                SetValue(ref reconciled, value);
                var newValue = Reconciled;

                OnPropertyChanged(nameof(Reconciled), oldValue, newValue);
            }
        }

        private double total;

        /// <summary>
        /// The editor neither shows nor edits the total. The attributes declare it as an aggregate
        /// with ReceiptTotal and mark it for summing in summaries.
        /// </summary>
        [CurrencyEditor(
            Visible = Visible.Hidden,
            Editable = Editable.Hidden,
            Summary = Summary.Sum
        )]
        [Aggregate(typeof(ReceiptTotal))]
        public double Total
        {
            get => GetValue(ref total);
            set
            {
                // Exact double comparison: a total recomputed as 0.1 + 0.2 is not equal to a
                // stored 0.3, so it counts as a change.
                if (total == value)
                    return;

                var oldValue = Total;
                SetValue(ref total, value);
                var newValue = Total;

                OnPropertyChanged(nameof(Total), oldValue, newValue);
            }
        }

        private DateTime posted;


        /// <summary>
        /// Posted, PostedStatus, PostedNote and PostedReference all use NullEditor and follow the
        /// shared setter steps.
        /// </summary>
        [NullEditor]
        public DateTime Posted
        {

            get => GetValue(ref posted);
            set
            {
                if (DateTime.Equals(posted, value))
                    return;
                var oldValue = Posted;
                SetValue(ref posted, value);
                var newValue = Posted;

                OnPropertyChanged(nameof(Posted), oldValue, newValue);
            }
        }

        private PostedStatus postedStatus;
        /// <summary>
        /// PostedStatus is the only posting field that also carries RequiredColumn.
        /// </summary>
        [NullEditor]
        [RequiredColumn]
        public PostedStatus PostedStatus
        {
            get => GetValue(ref postedStatus);
            set
            {
                if (postedStatus == value)
                    return;
                var oldValue = PostedStatus;
                SetValue(ref postedStatus, value);
                var newValue = PostedStatus;

                OnPropertyChanged(nameof(PostedStatus), oldValue, newValue);
            }
        }

        private string postedNote;

        [NullEditor]
        public string PostedNote
        {

            get => GetValue(ref postedNote);
            set
            {
                if (string.Equals(postedNote, value, StringComparison.Ordinal))
                    return;
                var oldValue = PostedNote;
                SetValue(ref postedNote, value);
                var newValue = PostedNote;

                OnPropertyChanged(nameof(PostedNote), oldValue, newValue);
            }
        }

        private string postedReference;

        [NullEditor]
        public string PostedReference
        {
            get => GetValue(ref postedReference);
            set
            {
                if (string.Equals(postedReference, value, StringComparison.Ordinal))
                    return;
                var oldValue = PostedReference;
                SetValue(ref postedReference, value);
                var newValue = PostedReference;

                OnPropertyChanged(nameof(PostedReference), oldValue, newValue);
            }
        }

        /// <summary>
        /// Shows the date as day, abbreviated month and two-digit year, then the type description,
        /// then the total to two decimals after a literal dollar sign; for example, a total of 12.5
        /// shows as ($12.50).
        /// </summary>
        public override string ToString() => $"{Date:dd MMM yy}: {ReceiptType.Description} (${Total:F2})";

    }
}
