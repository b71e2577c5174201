/*
 * Joins one Payment to one Bill and records how much of that payment goes to that bill. Amount
 * follows the bill: Init hooks the linked bill's PropertyEdited event, and each edit of Balance
 * copies Bill.Balance into Amount. PaymentTotal then sums these Amounts per Payment.ID into
 * Payment.Total. Bill and Payment each keep an obsolete alias whose getter reads the current
 * property, and the current setters raise change events under both names.
 */
using ObmeLor.Core;
using System;
using System.ComponentModel;

namespace Selnoto.Classes
{
    [EntitySecurity(CanView = typeof(CanView<Bill>), CanEdit = typeof(CanEdit<Bill>), CanDelete = typeof(CanEdit<Bill>))]
    [UserTracking(typeof(Bill))]
    public class BillPayment : Entity, IPersistent, IRemotable, IManyToMany<Payment, Bill>, ILicense<AccountsPayableLicense>
    {
        private BillLink FBill;
        /// <summary>
        /// The setter reads old values under both names before SetValue and new ones after it, then
        /// raises BillLink before Bill, so listeners bound to either name see the same old and new
        /// link.
        /// </summary>
        [EntityRelationship(DeleteAction.Cascade)]
        public BillLink Bill
        {
            get { return GetValue(typeof(BillLink), ref FBill); }
            set
            {
                if (Equals(FBill, value))
                    return;
                var oldValue = Bill; var oldValueAlias = BillLink;
                SetValue(typeof(BillLink), ref FBill, value);
                var newValue = Bill; var newValueAlias = BillLink;
                FirePropertyChanged(nameof(BillLink), oldValueAlias, newValueAlias);
                FirePropertyChanged(nameof(Bill), oldValue, newValue);
            }
        }

        /// <summary>
        /// The getter returns Bill, so code still bound to the old name reads the same link.
        /// </summary>
        [Obsolete("Replaced by Bill")]
        [ObsoleteProperty(nameof(Bill))]
        public BillLink BillLink
        {
            get => Bill;
            set
            {
                if (Equals(BillLink, value))
                    return;
                var oldValue = BillLink;
                var newValue = BillLink;
                FirePropertyChanged(nameof(BillLink), oldValue, newValue);
            }
        }

        private PaymentLink FPayment;
        /// <summary>
        /// This link uses DeleteAction.None, while Bill above uses DeleteAction.Cascade.
        /// </summary>
        [EntityRelationship(DeleteAction.None)]
        public PaymentLink Payment
        {
            get { return GetValue(typeof(PaymentLink), ref FPayment); }
            set
            {
                if (Equals(FPayment, value))
                    return;
                var oldValue = Payment; var oldValueAlias = PaymentLink;
                SetValue(typeof(PaymentLink), ref FPayment, value);
                var newValue = Payment; var newValueAlias = PaymentLink;
                FirePropertyChanged(nameof(PaymentLink), oldValueAlias, newValueAlias);
                FirePropertyChanged(nameof(Payment), oldValue, newValue);
            }
        }

        [Obsolete("Replaced by Payment")]
        [ObsoleteProperty(nameof(Payment))]
        public PaymentLink PaymentLink
        {
            get => Payment;
            set
            {
                if (Equals(PaymentLink, value))
                    return;
                var oldValue = PaymentLink;
                var newValue = PaymentLink;
                FirePropertyChanged(nameof(PaymentLink), oldValue, newValue);
            }
        }

        private Double FAmount;
        /// <summary>
        /// Compared with ==, so repeating the current value raises no event, while NaN never equals
        /// itself and always passes through.
        /// </summary>
        [CurrencyEditor]
        public Double Amount
        {
            get { return GetValue(typeof(Double), ref FAmount); }
            set
            {
                if (FAmount == value)
                    return;
                var oldValue = Amount;
                SetValue(typeof(Double), ref FAmount, value);
                var newValue = Amount;
                FirePropertyChanged(nameof(Amount), oldValue, newValue);
            }
        }

        protected override void Init()
        {
            // base.Init runs first, and then the handler is attached to the link object that Bill
            // returns at that moment.
            base.Init();
            Bill.PropertyEdited += BillLinkChanged;
        }

        private void BillLinkChanged(object sender, PropertyChangedEventArgs e)
        {
            // The property name must match exactly and case-sensitively, so any other edit on the
            // bill leaves Amount alone. The assignment goes through the Amount setter, so a
            // balance equal to the current Amount raises nothing.
            if (e.PropertyName.Equals("Balance"))
                Amount = Bill.Balance;
        }
    }
}
