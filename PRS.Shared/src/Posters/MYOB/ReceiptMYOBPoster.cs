/*
 * Posts receipts to MYOB AccountRight as customer payments. BeforePost narrows the data model to
 * the receipt table and its linked invoice-receipt and customer tables, loading only the columns
 * Process reads, then lets an optional script adjust the model. Process builds one payment for
 * each receipt not marked Ignored. It resolves the deposit account from settings, maps the
 * customer, and turns each invoice receipt into a payment line against an already-posted invoice.
 * It then runs the script hooks and saves the payment. Each receipt's success or failure goes into
 * the returned result and the loop moves on, except that a blank Account setting throws and ends
 * the whole run.
 */
using System;
using System.Linq;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOBCustomerPayment = MYOB.AccountRight.SDK.Contracts.Version2.Sale.CustomerPayment;
using MYOBInvoiceLine = MYOB.AccountRight.SDK.Contracts.Version2.Sale.CustomerPaymentLine;
using MYOB.AccountRight.SDK.Services.Sale;

namespace PRS.Shared.Posters.MYOB
{
    public class ReceiptMYOBPoster : IMYOBPoster<Receipt, ReceiptMYOBPosterSettings>
    {
        public ScriptDocument? Script { get; set; }
        public MYOBConnectionData ConnectionData { get; set; }
        public ReceiptMYOBPosterSettings Settings { get; set; }
        
        public MYOBGlobalPosterSettings GlobalSettings { get; set; }

        /// <summary>
        /// Clears the default flag on every table so only the three tables set here load; the names
        /// "Receipt_InvoiceReceipt" and "Receipt_Customer" must match the names Process reads the
        /// tables back by.
        /// </summary>
        public bool BeforePost(IDataModel<Receipt> model)
        {
            foreach (var (_, table) in model.ModelTables)
                table.IsDefault = false;
            model.SetIsDefault<Receipt>(true);
            model.SetColumns(RequiredReceiptColumns());
            model.SetIsDefault<InvoiceReceipt>(true, "Receipt_InvoiceReceipt");
            model.SetColumns(RequiredInvoiceReceiptColumns(), "Receipt_InvoiceReceipt");
            model.SetIsDefault<Customer>(true, "Receipt_Customer");
            model.SetColumns(RequiredCustomerColumns(), "Receipt_Customer");
            
            // The script runs after the columns are set, so it can widen or change them; the
            // method returns true whether or not a script exists.
            Script?.Execute("Module", "BeforePost", new object[] {model});
            return true;
        }

        /// <summary>
        /// Script hook for the whole payment; a failed result makes Process mark the receipt failed
        /// and skip the save.
        /// </summary>
        private Result<Exception> ProcessReceipt(IDataModel<Receipt>  model, Receipt receipt, MYOBCustomerPayment myobReceipt)
        {
            return MYOBPosterUtils.WrapScript(this, "ProcessReceipt", new object[] {model, receipt, myobReceipt});
        }
        private Result<Exception> ProcessInvoiceReceipt(IDataModel<Receipt> model, InvoiceReceipt invoiceReceipt, MYOBInvoiceLine myobInvoiceReceipt)
        {
            return MYOBPosterUtils.WrapScript(this, "ProcessInvoiceReceipt", new object[] {model, invoiceReceipt, myobInvoiceReceipt});
        }

        /// <summary>
        /// Each column here is read in Process or by its invoice lookup; removing one leaves that
        /// property unloaded when the payment is built.
        /// </summary>
        private static Columns<Receipt> RequiredReceiptColumns()
        {
            return Columns.None<Receipt>()
                .Add(x => x.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.PostedStatus)
                .Add(x => x.Customer.ID)
                .Add(x => x.Date)
                .Add(x => x.Total)
                .Add(x => x.Notes);
        }
        
        private static Columns<InvoiceReceipt> RequiredInvoiceReceiptColumns()
        {
            return Columns.None<InvoiceReceipt>()
                .Add(x => x.ID)
                .Add(x => x.Amount)
                .Add(x => x.Receipt.ID)
                .Add(x => x.Invoice.Number)
                .Add(x => x.Invoice.PostedReference);
        }
        
        private static Columns<Customer> RequiredCustomerColumns()
        {
            // Reuses the customer poster's column set so MapCustomer finds every field it needs on
            // these rows.
            return CustomerMYOBPoster.RequiredColumns();
        }

        public IPostResult<Receipt> Process(IDataModel<Receipt> model)
        {
            var results = new PostResult<Receipt>();

            // One service instance is shared by every save in this run.
            var service = new CustomerPaymentService(ConnectionData.Configuration, null, ConnectionData.AuthKey);

            var receipts = model.GetTable<Receipt>().ToArray<Receipt>();

            var customersByID = model.GetTable<Customer>("Receipt_Customer").ToObjects<Customer>().ToDictionary(x => x.ID);
            // Grouped by receipt ID, so a receipt with no invoice receipts has no entry and takes
            // the empty-invoices branch below.
            var invoiceReceiptsByReceiptID = model.GetTable<InvoiceReceipt>("Receipt_InvoiceReceipt")
                .ToObjects<InvoiceReceipt>().GroupBy(x => x.Receipt.ID).ToDictionary(x => x.Key, x => x.ToArray());
            foreach (var receipt in receipts)
            {
                if (receipt.PostedStatus == PostedStatus.Ignored)
                    continue;
                
                var myobReceipt = new MYOBCustomerPayment
                {
                    DepositTo = global::MYOB.AccountRight.SDK.Contracts.Version2.Sale.DepositTo.Account
                };
                // Account is created up front so the UID can be assigned below without a null
                // check.
                myobReceipt.Account ??= new();

                // Checked per receipt, so when every receipt is Ignored no exception is thrown
                // even with a blank setting.
                if (Settings.Account.IsNullOrWhiteSpace())
                    throw new ObmeLor.Core.Postable.MissingSettingException<ReceiptMYOBPosterSettings>(x => x.Account);
                
                if (AccountMYOBUtils.GetAccount(ConnectionData, Settings.Account).
                    Get(out var accountUID, out var exception))
                {
                    myobReceipt.Account.UID = accountUID;
                }
                else
                {
                    // An account lookup failure fails only this receipt; later receipts still try
                    // the lookup again.
                    CoreUtils.LogException("", exception);
                    results.AddFailed(receipt, exception.Message);
                    continue;
                }

                // We can only populate the customer if we get a valid Customer
                if (customersByID.TryGetValue(receipt.Customer.ID, out var customer))
                {
                    // A mapping failure fails the receipt; a receipt whose customer is not in the
                    // loaded table skips this block and is saved with no customer set.
                    if (!CustomerMYOBPoster.MapCustomer(ConnectionData, customer, GlobalSettings).
                        Get(out var customerUID, out var customerError))
                    {
                        CoreUtils.LogException("", customerError, $"Error while posting receipt {receipt.ID}");
                        results.AddFailed(receipt, customerError.Message);
                        continue;
                    }
                    
                    myobReceipt.Customer ??= new();
                    myobReceipt.Customer.UID = customerUID;
                    
                    // Records the customer in the result as a fragment alongside the receipt,
                    // carrying its own posted status.
                    results.AddFragment(customer, customer.PostedStatus);
                }
                
                myobReceipt.Date = receipt.Date;
                myobReceipt.AmountReceived = (decimal)receipt.Total;
                // The memo is cut to at most 255 characters.
                myobReceipt.Memo = receipt.Notes.Truncate(255);
                
                // It's unclear whether we need an InvoiceReceipt entry for the receipt creation...
                if (invoiceReceiptsByReceiptID.TryGetValue(receipt.ID, out var invoiceReceipts))
                {
                    // Lines are filled in order; on any error the loop breaks and this partly
                    // filled array is dropped.
                    var myobInvoices = new MYOBInvoiceLine[invoiceReceipts.Length];
                    string? error = null;
                    for (int i = 0; i < invoiceReceipts.Length; ++i)
                    {
                        var invoiceReceipt = invoiceReceipts[i];

                        // The number is cut to 8 characters (123456789 becomes "12345678"), and
                        // the amount is rounded to two places with banker's rounding, so 12.345
                        // becomes 12.34.
                        var myobInvoice = new MYOBInvoiceLine
                        {
                            Number = invoiceReceipt.Invoice.Number.ToString().Truncate(8),
                            AmountApplied = Math.Round(Convert.ToDecimal(invoiceReceipt.Amount), 2),
                            Type = global::MYOB.AccountRight.SDK.Contracts.Version2.Sale.CustomerPaymentLineType.Invoice
                        };

                        // The invoice's PostedReference must parse as a Guid; otherwise it counts
                        // as unposted and the first such line stops the loop.
                        if (Guid.TryParse(invoiceReceipt.Invoice.PostedReference, out var invoiceID))
                            myobInvoice.UID = invoiceID;
                        else
                        {
                            error =
                                $"Invoice {invoiceReceipt.Invoice.Number} hasn't been posted yet; it must be posted before this receipt can be.";
                            break;
                        }
                        
                        // Runs after the UID is set so the script sees a complete line; its
                        // failure message becomes the receipt's error.
                        if (!ProcessInvoiceReceipt(model, invoiceReceipt, myobInvoice).Get(out var processing))
                        {
                            error = processing.Message;
                            break;
                        }

                        myobInvoices[i] = myobInvoice;
                    }

                    // Only add if all posts succeeded
                    if (error != null)
                    {
                        // One bad line fails the whole receipt and nothing is sent to MYOB for it.
                        results.AddFailed(receipt, error);
                        continue;
                    }
                    myobReceipt.Invoices = myobInvoices;
                }
                else
                    myobReceipt.Invoices = Array.Empty<MYOBInvoiceLine>();

                // The script hook runs before the save, so a script failure prevents posting; on
                // success the saved payment's UID is stored back as the receipt's PostedReference.
                if (!ProcessReceipt(model, receipt, myobReceipt).Get(out var receiptProcessed))
                    results.AddFailed(receipt, receiptProcessed.Message);
                else if (MYOBPosterUtils.Save(service, ConnectionData, myobReceipt).Get(out var postedReceipt, out var myobException))
                {
                    receipt.PostedReference = postedReceipt.UID.ToString();
                    results.AddSuccess(receipt);
                }
                else
                {
                    CoreUtils.LogException("", myobException, $"Error while posting receipt {receipt.ID}");
                    results.AddFailed(receipt, myobException.Message);
                }
            }
            
            return results;
        }
    }

    /// <summary>
    /// Binds the receipt poster and its settings type to the shared MYOB posting engine.
    /// </summary>
    public class ReceiptMYOBPosterEngine<T> : MYOBPosterEngine<Receipt, ReceiptMYOBPoster, ReceiptMYOBPosterSettings>
    {
    }
}
