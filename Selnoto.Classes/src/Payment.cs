/*
 * Records a supplier payment: its date, supplier, payment type, notes and total. Total is
 * read-only in the editor and comes from the PaymentTotal aggregate, which sums the Amount of
 * every BillPayment whose Payment.ID matches this payment. Supplier and PaymentType each have an
 * obsolete alias, and their setters raise change events under the alias name first and then the
 * current name. ToString builds a one-line label from Date, the payment type description and
 * Total.
 */
using ObmeLor.Core;
using System;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Bill))]
    public class Payment : Entity, IPersistent, IRemotable, ILicense<AccountsPayableLicense>
    {
        private DateTime FDate;

        [DateEditor]
        public DateTime Date
        {
            get { return GetValue(typeof(DateTime), ref FDate); }
            set
            {
                // DateTime.Equals compares ticks only, so two values with the same clock time but
                // a different Kind count as equal and raise no event.
                if (DateTime.Equals(FDate, value))
                    return;
                var oldValue = Date;
                SetValue(typeof(DateTime), ref FDate, value);
                var newValue = Date;
                FirePropertyChanged(nameof(Date), oldValue, newValue);
            }
        }

        private SupplierLink FSupplierLink;
        [EditorSequence(1)]
        public SupplierLink Supplier
        {
            get { return GetValue(typeof(SupplierLink), ref FSupplierLink); }
            set
            {
                if (Equals(FSupplierLink, value))
                    return;
                // The old values are read under both names, the value is stored, the new values
                // are read, and then SupplierLink fires before Supplier.
                var oldValue = Supplier; var oldValueAlias = SupplierLink;
                SetValue(typeof(SupplierLink), ref FSupplierLink, value);
                var newValue = Supplier; var newValueAlias = SupplierLink;
                FirePropertyChanged(nameof(SupplierLink), oldValueAlias, newValueAlias);
                FirePropertyChanged(nameof(Supplier), oldValue, newValue);
            }
        }

        [Obsolete("Replaced by Supplier")]
        [ObsoleteProperty(nameof(Supplier))]
        public SupplierLink SupplierLink
        {
            get => Supplier;
            set
            {
                if (Equals(SupplierLink, value))
                    return;
                var oldValue = SupplierLink;
                var newValue = SupplierLink;
                FirePropertyChanged(nameof(SupplierLink), oldValue, newValue);
            }
        }

        private PaymentTypeLink FPaymentTypeLink;
        /// <summary>
        /// This link is marked DeleteAction.Cascade, unlike the Payment link on BillPayment, which
        /// uses DeleteAction.None.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public PaymentTypeLink PaymentType
        {
            get { return GetValue(typeof(PaymentTypeLink), ref FPaymentTypeLink); }
            set
            {
                if (Equals(FPaymentTypeLink, value))
                    return;
                var oldValue = PaymentType; var oldValueAlias = PaymentTypeLink;
                SetValue(typeof(PaymentTypeLink), ref FPaymentTypeLink, value);
                var newValue = PaymentType; var newValueAlias = PaymentTypeLink;
                FirePropertyChanged(nameof(PaymentTypeLink), oldValueAlias, newValueAlias);
                FirePropertyChanged(nameof(PaymentType), oldValue, newValue);
            }
        }

        [Obsolete("Replaced by PaymentType")]
        [ObsoleteProperty(nameof(PaymentType))]
        public PaymentTypeLink PaymentTypeLink
        {
            get => PaymentType;
            set
            {
                if (Equals(PaymentTypeLink, value))
                    return;
                var oldValue = PaymentTypeLink;
                var newValue = PaymentTypeLink;
                FirePropertyChanged(nameof(PaymentTypeLink), oldValue, newValue);
            }
        }

        private String FNotes;

        [MemoEditor]
        public String Notes
        {
            get { return GetValue(typeof(String), ref FNotes); }
            set
            {
                // The comparison is ordinal, so a change in case alone counts as a change and
                // raises an event.
                if (String.Equals(FNotes, value, StringComparison.Ordinal))
                    return;
                var oldValue = Notes;
                SetValue(typeof(String), ref FNotes, value);
                var newValue = Notes;
                FirePropertyChanged(nameof(Notes), oldValue, newValue);
            }
        }

        private Double FTotal;

        /// <summary>
        /// Shown read-only; its value comes from the PaymentTotal sum, e.g. two BillPayments of 100
        /// and 50 against this payment give 150.
        /// </summary>
        [CurrencyEditor(Editable = Editable.ReadOnly)]
        [Aggregate(typeof(PaymentTotal))]
        public Double Total
        {
            get { return GetValue(typeof(Double), ref FTotal); }
            set
            {
                // This is an exact double comparison, so a recalculated sum that differs only by
                // rounding still counts as a change.
                if (FTotal == value)
                    return;
                var oldValue = Total;
                SetValue(typeof(Double), ref FTotal, value);
                var newValue = Total;
                FirePropertyChanged(nameof(Total), oldValue, newValue);
            }
        }

        public override string ToString()
        {
            // Date uses dd MMM yy with the current culture's month names, and Total uses F2, so a
            // total of 120.5 prints as ($120.50). The dollar sign is literal text, not the
            // culture's currency symbol.
            return $"{Date:dd MMM yy}: {PaymentType.Description} (${Total:F2})";
        }
    }
}
