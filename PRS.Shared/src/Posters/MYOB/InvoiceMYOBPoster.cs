/*
 * Posts invoices from a data model into MYOB as service invoices. BeforePost cuts the model down
 * to three tables: invoices, their lines and their customers. It keeps only the columns Process
 * reads, then lets the user script adjust the model. Process indexes those tables, then handles
 * each invoice in turn: it loads or creates the MYOB invoice, maps the customer, lines, GL
 * accounts and tax codes, and runs the script hooks. It then saves the invoice and writes the
 * returned UID back. A failure marks only that invoice as failed and the loop moves on. UIDs found
 * by code lookup are returned as fragments for the GL code or tax code.
 */
using System;
using System.Linq;

using MYOB.AccountRight.SDK;
using MYOB.AccountRight.SDK.Contracts;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger;
using MYOB.AccountRight.SDK.Services.GeneralLedger;
using MYOB.AccountRight.SDK.Services.Sale;

using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using PRSClasses;
using Selnoto.Classes;
using ObmeLor.Scripting;
using ObmeLor.DynamicGrid;

using Invoice = Selnoto.Classes.Invoice;
using InvoiceLine = Selnoto.Classes.InvoiceLine;
using Customer = Selnoto.Classes.Customer;
using TaxCode = Selnoto.Classes.TaxCode;
using MYOBTaxCode = MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCode;
using ServiceInvoice = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoice;
using ServiceInvoiceLine = MYOB.AccountRight.SDK.Contracts.Version2.Sale.ServiceInvoiceLine;
using InvoiceTerms = MYOB.AccountRight.SDK.Contracts.Version2.Sale.InvoiceTerms;
using TermsPaymentType = MYOB.AccountRight.SDK.Contracts.Version2.TermsPaymentType;
using InvoiceLayoutType = MYOB.AccountRight.SDK.Contracts.Version2.Sale.InvoiceLayoutType;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using ObmeLor.Poster;



namespace PRS.Shared.Posters.MYOB
{
    public class InvoiceMYOBPoster : IMYOBPoster<Invoice, InvoiceMYOBPosterSettings>
    {
        /// <summary>
        /// This is the user script whose Module class supplies BeforePost, ProcessInvoice and
        /// ProcessInvoiceLine. When it is null, BeforePost skips its hook.
        /// </summary>
        public ScriptDocument Script { get; set; }

        /// <summary>
        /// This supplies the configuration and auth key for the invoice service and every lookup,
        /// so it must be set before Process runs.
        /// </summary>
        public MYOBConnectionData ConnectionData { get; set; }

        public InvoiceMYOBPosterSettings Settings { get; set; }

        /// <summary>
        /// This is passed to CustomerMYOBPoster.MapCustomer when an invoice's customer is resolved.
        /// </summary>
        public MYOBGlobalPosterSettings GlobalSettings { get; set; }

        /// <summary>
        /// Every table is switched off first, so only the three tables re-enabled here get loaded.
        /// The sub-table names must match the ones Process reads. It always returns true.
        /// </summary>
        public bool BeforePost(IDataModel<Invoice> model)
        {
            foreach (var (_, table) in model.ModelTables)
            {
                table.IsDefault = false;
            }
            model.SetIsDefault<Invoice>(true);
            model.SetColumns<Invoice>(RequiredInvoiceColumns());

            model.SetIsDefault<InvoiceLine>(true, "Invoice_InvoiceLine");
            model.SetColumns<InvoiceLine>(RequiredInvoiceLineColumns(), "Invoice_InvoiceLine");

            model.SetIsDefault<Customer>(true, "Invoice_Customer");
            model.SetColumns<Customer>(RequiredCustomerColumns(), "Invoice_Customer");

            // The script runs after the required columns are set, so it can add to them rather
            // than have them overwritten.
            Script?.Execute("Module", "BeforePost", new object[] { model }, false);

            return true;
        }

        /// <summary>
        /// A failed result here makes Process mark the invoice as failed before anything is saved.
        /// </summary>
        private Result<Exception> ProcessInvoice(IDataModel<Invoice> model, Invoice invoice, ServiceInvoice myobInvoice)
        {
            return MYOBPosterUtils.WrapScript(this, "ProcessInvoice", model, invoice, myobInvoice);
        }

        /// <summary>
        /// A failed result here stops the line loop and fails the whole invoice.
        /// </summary>
        private Result<Exception> ProcessInvoiceLine(IDataModel<Invoice> model, InvoiceLine invoiceLine, ServiceInvoiceLine myobInvoiceLine)
        {
            return MYOBPosterUtils.WrapScript(this, "ProcessInvoiceLine", model, invoiceLine, myobInvoiceLine);
        }

        /// <summary>
        /// ID, Number, Date, DueDate and Description feed the MYOB fields. PostedReference decides
        /// between update and create, and Customer.ID is the key into the customer dictionary.
        /// </summary>
        private static Columns<Invoice> RequiredInvoiceColumns()
        {
            return Columns.None<Invoice>()
                .Add(x => x.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.Number)
                .Add(x => x.Date)
                .Add(x => x.DueDate)
                .Add(x => x.Customer.ID)
                .Add(x => x.Description);
        }

        /// <summary>
        /// Invoice.ID groups lines under their invoice. SellGL and TaxCode each need three columns:
        /// ID for the presence check, PostedReference for the direct UID, and Code for the lookup
        /// fallback.
        /// </summary>
        private static Columns<InvoiceLine> RequiredInvoiceLineColumns()
        {
            return Columns.None<InvoiceLine>()
                .Add(x => x.ID)
                .Add(x => x.Invoice.ID)
                .Add(x => x.Description)
                .Add(x => x.IncTax)
                .Add(x => x.SellGL.ID)
                .Add(x => x.SellGL.Code)
                .Add(x => x.SellGL.PostedReference)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxCode.PostedReference);
        }

        /// <summary>
        /// This reuses the customer poster's column set, so MapCustomer finds every field it needs
        /// on these rows.
        /// </summary>
        private static Columns<Customer> RequiredCustomerColumns()
        {
            return CustomerMYOBPoster.RequiredColumns();
        }

        /// <summary>
        /// One ServiceInvoiceService is shared by every get and save in the loop.
        /// </summary>
        public IPostResult<Invoice> Process(IDataModel<Invoice> model)
        {
            var result = new PostResult<Invoice>();

            var invoiceService = new ServiceInvoiceService(ConnectionData.Configuration, null, ConnectionData.AuthKey);


            var invoices = model.GetTable<Invoice>().ToArray<Invoice>();
            // Customers are keyed by ID. If an ID were repeated, ToDictionary would throw.
            var customers = model.GetTable<Customer>("Invoice_Customer").ToObjects<Customer>().ToDictionary(x => x.ID);
            // Lines are grouped by their parent invoice's ID. An invoice with no lines has no
            // entry and ends up with an empty Lines array.
            var invoiceLines = model.GetTable<InvoiceLine>("Invoice_InvoiceLine").ToObjects<InvoiceLine>().GroupBy(x => x.Invoice.ID).ToDictionary(x => x.Key, x => x.ToArray());


            foreach (var invoice in invoices)
            {
                Exception ex;

                ServiceInvoice myobInvoice;
                // A successful save stores the MYOB UID in PostedReference. A value that parses as
                // a GUID therefore means the existing MYOB invoice is loaded and updated.
                if (Guid.TryParse(invoice.PostedReference, out var invoiceUid))
                {
                    if (!MYOBPosterUtils.Get(invoiceService, ConnectionData, invoiceUid).Get(out myobInvoice, out ex))
                    {
                        CoreUtils.LogException("", ex, $"Failed to find Invoice in MYOB with id {invoiceUid}");
                        result.AddFailed(invoice, $"Failed to find Invoice in MYOB with id {invoiceUid}: {ex.Message}");
                        continue;
                    }
                }
                else
                {
                    // Totally new invoice record in MYOB.
                    myobInvoice = new ServiceInvoice();
                }



                // The number is cut to at most 13 characters.
                myobInvoice.Number = CoreUtils.Truncate(invoice.Number.ToString(), 13);
                myobInvoice.Date = invoice.Date;

                // Set some extra data
                if (myobInvoice.Terms == null)
                {
                    myobInvoice.Terms = new InvoiceTerms();
                }
                myobInvoice.Terms.PaymentIsDue = TermsPaymentType.InAGivenNumberOfDays;
                // For example, a due date thirty days after the invoice date gives 30 + 1 = 31.
                myobInvoice.Terms.BalanceDueDate = (invoice.DueDate.Date - invoice.Date.Date).Days + 1; // Because it's inclusive (eg: "Due in 7 days" but today is "2023-01-06", and due date is 2023-01-07 => 1 day)


                // Process Customer
                if (customers.TryGetValue(invoice.Customer.ID, out var customer))
                {
                    // MapCustomer returns the MYOB card UID for the customer, and a failure here
                    // fails the invoice. If the customer row is missing, the invoice's customer
                    // link is left as it was.
                    if (!CustomerMYOBPoster.MapCustomer(ConnectionData, customer, GlobalSettings).Get(out var customerUid, out ex))
                    {
                        CoreUtils.LogException("", ex, $"Error while posting invoice {invoice.ID}");
                        result.AddFailed(invoice, ex.Message);
                        continue;
                    }

                    if (myobInvoice.Customer == null)
                    {
                        myobInvoice.Customer = new CardLink();
                    }
                    myobInvoice.Customer.UID = customerUid;

                    // The customer is reported as a fragment, with its PostedStatus, alongside
                    // this invoice's result.
                    result.AddFragment<Customer>(customer, customer.PostedStatus);
                }

                // Process InvoiceLines
                if (invoiceLines.TryGetValue(invoice.ID, out var lines))
                {
                    // Every slot is filled only when the loop ends without a break. Any failure
                    // skips the invoice, so a partly filled array is never assigned.
                    var myobLines = new ServiceInvoiceLine[lines.Length];

                    string failMessage = null;

                    for (var k = 0; k < lines.Length; k++)
                    {
                        var invoiceLine = lines[k];
                        var myobLine = new ServiceInvoiceLine();

                        myobLine.Type = InvoiceLineType.Transaction;
                        myobLine.Description = CoreUtils.Truncate(invoiceLine.Description, 1000);
                        // IncTax is rounded to two decimal places; for example, 123.456 becomes
                        // 123.46.
                        myobLine.Total = Math.Round(Convert.ToDecimal(invoiceLine.IncTax), 2);
                        myobLine.TotalForeign = 0m;

                        //  Confirm that the GL account exists in MYOB
                        if (invoiceLine.SellGL.ID == Guid.Empty)
                        {
                            // An empty SellGL ID means the line has no GL account linked, so the
                            // invoice cannot be posted.
                            failMessage = "Not all lines have a SellGL code set.";
                            break;
                        }

                        //  Need the account's UID, preferrably from PostedReference - otherwise find based on Code
                        Guid accountUid;
                        // A parseable PostedReference gives the account UID directly. Otherwise
                        // the account is looked up in MYOB by its Code.
                        if (!Guid.TryParse(invoiceLine.SellGL.PostedReference, out accountUid))
                        {
                            // Look up the account's UID given the GL code from MYOB
                            var lookup = AccountMYOBUtils.GetAccount(ConnectionData, invoiceLine.SellGL.Code);
                            if (lookup.Get(out accountUid, out ex))
                            {
                                // The UID found by the lookup is reported against the GLCode's ID,
                                // so its PostedReference can hold it for later posts.
                                result.AddFragment((new GLCode() { PostedReference = accountUid.ToString() }).SetID(invoiceLine.SellGL.ID));
                            }
                            else
                            {
                                CoreUtils.LogException("", ex);
                                failMessage = ex.Message;
                                break;
                            }
                        }
                        //  Set the account
                        (myobLine.Account ??= new()).UID = accountUid;


                        //  Confirm that the TaxCode exists in MYOB
                        if (invoiceLine.TaxCode.ID == Guid.Empty)
                        {
                            // A line without a tax code fails the invoice in the same way as a
                            // missing GL account.
                            failMessage = "Not all lines have a TaxCode set.";
                            break;
                        }

                        //  Need the tax code's UID, preferrably from PostedReference - otherwise find based on Code
                        Guid taxCodeUid;
                        // The lookup can succeed and still return Guid.Empty when no MYOB tax code
                        // has that Code, so that case is checked separately below.
                        if (!Guid.TryParse(invoiceLine.TaxCode.PostedReference, out taxCodeUid))
                        {
                            //  Look up the tax code's UID given the Tax code code from MYOB
                            if (MYOBPosterUtils.GetUID<TaxCodeService, MYOBTaxCode>(ConnectionData, FilterBuilder.IsEqualTo(Filter<MYOBTaxCode>.Where(x => x.Code), invoiceLine.TaxCode.Code)).Get(out taxCodeUid, out ex))
                            {
                                if (taxCodeUid == Guid.Empty)
                                {
                                    failMessage = $"Failed to find TaxCode in MYOB with code {invoiceLine.TaxCode.Code}";
                                    break;
                                }
                                else
                                {
                                    // The found UID is reported against the tax code's ID, as for
                                    // GL codes above.
                                    result.AddFragment((new TaxCode { PostedReference = taxCodeUid.ToString() }).SetID(invoiceLine.TaxCode.ID));
                                }
                            }
                            else
                            {
                                CoreUtils.LogException("", ex, $"Failed to find TaxCode in MYOB with code {invoiceLine.TaxCode.Code}");
                                failMessage = $"Failed to find TaxCode in MYOB with code {invoiceLine.TaxCode.Code}: {ex.Message}";
                                break;
                            }
                        }
                        //  Set the Tax Code
                        (myobLine.TaxCode ??= new()).UID = taxCodeUid;

                        // The line hook runs after the account and tax code are set, so a script
                        // can change them.
                        if (!ProcessInvoiceLine(model, invoiceLine, myobLine).Get(out ex))
                        {
                            failMessage = ex.Message;
                            break;
                        }

                        // A line is stored only after every check and the script have passed.
                        myobLines[k] = myobLine;
                    }

                    // One bad line fails the whole invoice, and nothing is saved for it.
                    if (failMessage != null)
                    {
                        result.AddFailed(invoice, failMessage);
                        continue;
                    }

                    // We can get away with assigning the Lines, because for the invoice "LineCount" is not required.
                    // By contrast, quotes need line count, and thus need to do the resource intensive thing of loading in the old lines and merging them.
                    myobInvoice.Lines = myobLines;
                }
                else
                {
                    // An invoice without lines is given an empty array, which replaces any lines
                    // an existing MYOB invoice had.
                    myobInvoice.Lines = Array.Empty<ServiceInvoiceLine>();
                }

                // Other stuff
                myobInvoice.IsTaxInclusive = true;
                // The description becomes the MYOB comment, cut to at most 2000 characters.
                myobInvoice.Comment = CoreUtils.Truncate(invoice.Description, 2000);
                myobInvoice.InvoiceType = InvoiceLayoutType.Service;

                // The invoice hook runs last before the save, so it sees the fully built MYOB
                // invoice.
                if (!ProcessInvoice(model, invoice, myobInvoice).Get(out ex))
                {
                    result.AddFailed(invoice, ex.Message);
                    continue;
                }

                // Do the save.
                if (MYOBPosterUtils.Save(invoiceService, ConnectionData, myobInvoice).Get(out var created, out ex))
                {
                    // Add the new MYOB ID to the source system
                    invoice.PostedReference = created.UID.ToString();
                    // With the UID written back, the next post of this invoice updates the same
                    // MYOB record instead of creating another.
                    result.AddSuccess(invoice);
                }
                else
                {
                    CoreUtils.LogException("", ex, $"Error while posting invoice {invoice.ID}");
                    result.AddFailed(invoice, ex.Message);
                }
            }

            // The result holds a success or failure entry per invoice, plus any customer, GL code
            // and tax code fragments.
            return result;
        }
    }
}
