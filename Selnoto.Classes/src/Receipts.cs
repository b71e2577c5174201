/*
 * Joins invoices and receipts many-to-many through InvoiceReceipt rows, each holding an invoice
 * link, a receipt link, notes and an amount. ReceiptTotal sums those amounts per receipt. The
 * invoice relationship is marked Cascade and the receipt relationship SetNull. After Init, an edit
 * to the linked invoice's Balance is copied into Amount. The obsolete InvoiceLink and ReceiptLink
 * properties read through to Invoice and Receipt, and the main setters raise change events under
 * both names.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using System;
using ObmeLor.Core;

namespace Selnoto.Classes
{
    [UserTracking(typeof(Invoice))]
    [EntitySecurity(typeof(CanView<Receipt>), typeof(CanEdit<Receipt>), typeof(CanEdit<Receipt>))]
    public class InvoiceReceipt : Entity, IPersistent, IRemotable,
        IManyToMany<Invoice, Receipt>, IManyToMany<Receipt, Invoice>, ILicense<AccountsReceivableLicense>
    {
        private InvoiceLink _invoice;
        [EntityRelationship(DeleteAction.Cascade)]
        public InvoiceLink Invoice
        {
            get { return GetValue<InvoiceLink>(ref _invoice); }
            set
            {
                if (Equals(_invoice, value))
                    return;
                var oldValue = Invoice;
                // The alias value is captured before SetValue because InvoiceLink reads Invoice.
                // Its event fires first, then the one for Invoice.
                var oldLinkValue = InvoiceLink;
                SetValue(ref _invoice, value);
                OnPropertyChanged(nameof(InvoiceLink), oldLinkValue, InvoiceLink);
                OnPropertyChanged(nameof(Invoice), oldValue, Invoice);
            }
        }

        [Obsolete("Replaced by Invoice")]
        [ObsoleteProperty("Invoice")]
        public InvoiceLink InvoiceLink
        {
            get
            {
                // This reads straight through to Invoice, so both names always give the same link.
                return Invoice;
            }
            set
            {
                if (Equals(InvoiceLink, value))
                    return;
                var oldValue = InvoiceLink;
                OnPropertyChanged(nameof(InvoiceLink), oldValue, InvoiceLink);
            }
        }

        private ReceiptLink _receipt;
        [EntityRelationship(DeleteAction.SetNull)]
        public ReceiptLink Receipt
        {
            get { return GetValue<ReceiptLink>(ref _receipt); }
            set
            {
                if (Equals(_receipt, value))
                    return;
                var oldValue = Receipt;
                var oldLinkValue = ReceiptLink;
                SetValue(ref _receipt, value);
                OnPropertyChanged(nameof(ReceiptLink), oldLinkValue, ReceiptLink);
                OnPropertyChanged(nameof(Receipt), oldValue, Receipt);

            }
        }

        [Obsolete("Replaced by Receipt")]
        [ObsoleteProperty("Receipt")]
        public ReceiptLink ReceiptLink
        {
            get
            {
                return Receipt;
            }
            set
            {
                if (Equals(ReceiptLink, value))
                    return;
                var oldValue = ReceiptLink;
                OnPropertyChanged(nameof(ReceiptLink), oldValue, ReceiptLink);
            }
        }

        private string _notes;
        [TextBoxEditor]
        public string Notes
        {
            get { return GetValue<string>(ref _notes); }
            set
            {
                if (string.Equals(_notes, value))
                    return;
                var oldValue = Notes;
                SetValue(ref _notes, value);
                OnPropertyChanged(nameof(Notes), oldValue, Notes);
            }
        }

        private double _amount;
        [CurrencyEditor(Summary = Summary.Sum)]
        public double Amount
        {
            get { return GetValue<double>(ref _amount); }
            set
            {
                if (_amount == value)
                    return;
                var oldValue = Amount;
                SetValue(ref _amount, value);
                OnPropertyChanged(nameof(Amount), oldValue, Amount);
            }
        }

        protected override void Init()
        {
            base.Init();
            // base.Init runs first. Then this subscribes to edits on the invoice link so that
            // Balance changes reach this row.
            Invoice.PropertyEdited += InvoiceLinkChanged;
        }

        private void InvoiceLinkChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Property names other than Balance are ignored. The new value goes through Amount's
            // setter, so an unchanged balance raises no event. For example, a Balance edited to
            // 250 sets Amount to 250.
            if (e.PropertyName.Equals("Balance"))
                Amount = Invoice.Balance;
        }
    }

    /// <summary>
    /// Extention property for Receipts. Returns the total Amount from the attached Invoices
    /// </summary>
    public class ReceiptTotal : CoreAggregate<Receipt, InvoiceReceipt, double>
    {
        /// <summary>
        /// Each InvoiceReceipt contributes its Amount, and Calculation adds them up, so rows of 40
        /// and 60 for one receipt give 100.
        /// </summary>
        public override Expression<Func<InvoiceReceipt, double>> Aggregate => x => x.Amount;

        public override AggregateCalculation Calculation => AggregateCalculation.Sum;

        /// <summary>
        /// Rows are matched to a receipt where InvoiceReceipt.Receipt.ID equals Receipt.ID.
        /// </summary>
        public override Dictionary<Expression<Func<InvoiceReceipt, object>>, Expression<Func<Receipt, object>>> Links =>
            new()
            {
                { InvoiceReceipt => InvoiceReceipt.Receipt.ID, Receipt => Receipt.ID }
            };
    }
}
