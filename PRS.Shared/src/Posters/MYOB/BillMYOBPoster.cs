/*
 * Posts approved bills to MYOB AccountRight as service bills, creating new ones or updating ones
 * already posted. BeforePost trims the data model to the Bill table and its Bill_BillLine and
 * Bill_Supplier child tables, keeping only the columns Process reads, and then runs the optional
 * script's BeforePost hook. Process works through the bills one at a time: it loads or creates the
 * MYOB bill, fills the header, maps the supplier, resolves each line's account and tax code, runs
 * the script hooks, and saves. A failure is recorded against that bill alone and the loop moves
 * on. Tax code and GL code UIDs found by lookup are returned as fragments, alongside the posted
 * bills.
 */
using System;
using System.Linq;
using ObmeLor.Core;
using ObmeLor.Poster.MYOB;
using ObmeLor.Scripting;
using MYOB.AccountRight.SDK.Services.Purchase;
using MYOB.AccountRight.SDK.Services.Contact;
using MYOB.AccountRight.SDK.Contracts.Version2.Purchase;
using MYOB.AccountRight.SDK.Contracts.Version2.Sale;
using MYOB.AccountRight.SDK.Contracts.Version2.Contact;
using MYOBBill = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServiceBill;
using MYOBBillLine = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServiceBillLine;
using MYOBTaxCode = MYOB.AccountRight.SDK.Contracts.Version2.GeneralLedger.TaxCode;
using MYOB.AccountRight.SDK.Services.GeneralLedger;
using MYOB.AccountRight.SDK.Contracts.Version2;

namespace PRS.Shared.Posters.MYOB
{
    using Selnoto.Classes;

    /// <summary>
    /// The default script declares Module.BeforePost, ProcessBill and ProcessBillLine, which are
    /// the names the poster invokes; the TPostable argument is not used.
    /// </summary>
    public class BillMYOBPosterSettings : MYOBPosterSettings
    {
        public override string DefaultScript(Type TPostable)
        {
            return @"using MYOBBill = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServiceBill;
using MYOBBillLine = MYOB.AccountRight.SDK.Contracts.Version2.Purchase.ServiceBillLine;

public class Module
{
    public void BeforePost(IDataModel<Bill> model)
    {
        // Perform pre-processing
    }

    public void ProcessBill(IDataModel<Bill> model, Bill bill, MYOBBill myobBill)
    {
        // Do extra processing for a bill; throw an exception to fail this bill.
    }

    public void ProcessBillLine(IDataModel<Bill> model, BillLine billLine, MYOBBillLine myobBillLine)
    {
        // Do extra processing for a bill line; throw an exception to fail this bill line (and thus fail the entire bill)
    }
}";
        }
    }

    public class BillMYOBPoster : IMYOBPoster<Bill, BillMYOBPosterSettings>
    {

        public ScriptDocument? Script { get; set; }

        public MYOBConnectionData ConnectionData { get; set; }

        public BillMYOBPosterSettings Settings { get; set; }

        public MYOBGlobalPosterSettings GlobalSettings { get; set; }

        /// <summary>
        /// Clearing IsDefault on every table first leaves only the three tables marked below as
        /// defaults. The method always returns true.
        /// </summary>
        public bool BeforePost(IDataModel<Bill> model)
        {
            foreach (var table in model.ModelTables)
                table.Value.IsDefault = false;

            model.SetIsDefault<Bill>(true);

            model.SetColumns<Bill>(RequiredBillColumns());

            model.SetIsDefault<BillLine>(true, "Bill_BillLine");

            model.SetColumns<BillLine>(RequiredBillLineColumns(), "Bill_BillLine");

            model.SetIsDefault<Supplier>(true, "Bill_Supplier");

            model.SetColumns<Supplier>(RequiredSupplierColumns(), "Bill_Supplier");

            // With no script this call is skipped, and only the model setup above applies.
            Script?.Execute("Module", "BeforePost", new[] { model });
            return true;
        }

        private Result<Exception> ProcessBill(IDataModel<Bill> model, Bill bill, ServiceBill myobBill)
        {
            // The arguments are passed in the same order as the ProcessBill signature in the
            // default script.
            return MYOBPosterUtils.WrapScript(this, "ProcessBill", new object[] { model, bill, myobBill });
        }

        private Result<Exception> ProcessBillLine(IDataModel<Bill> model, BillLine billLine, ServiceBillLine myobBillLine)
        {
            return MYOBPosterUtils.WrapScript(this, "ProcessBillLine", new object[] { model, billLine, myobBillLine });
        }

        private static Columns<Bill> RequiredBillColumns()
        {
            // Keep this list in step with the Bill fields that Process reads, including
            // Supplier.ID for the supplier lookup and ApprovalStatus for the approval check.
            return Columns.None<Bill>()
                .Add(x => x.ID)
                .Add(x => x.ApprovalStatus)
                .Add(x => x.PostedReference)
                .Add(x => x.Number)
                .Add(x => x.BillDate)
                .Add(x => x.AccountingDate)
                .Add(x => x.PaymentDate)
                .Add(x => x.Supplier.ID)
                .Add(x => x.Description);
        }

        private static Columns<BillLine> RequiredBillLineColumns()
        {
            // PostedReference on PurchaseGL and TaxCode lets Process use a known MYOB UID
            // directly; Code is the key for the lookup when there is none.
            return Columns.None<BillLine>()
                .Add(x => x.ID)
                .Add(x => x.Bill.ID)
                .Add(x => x.Description)
                .Add(x => x.IncTax)
                .Add(x => x.PurchaseGL.ID)
                .Add(x => x.PurchaseGL.Code)
                .Add(x => x.PurchaseGL.PostedReference)
                .Add(x => x.TaxCode.ID)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.TaxCode.PostedReference);
        }

        private static Columns<Supplier> RequiredSupplierColumns()
        {
            // MapSupplier consumes these supplier rows, so this reuses the supplier poster's own
            // column list.
            return SupplierMYOBPoster.RequiredColumns();
        }

        public IPostResult<Bill> Process(IDataModel<Bill> model)
        {
            var result = new PostResult<Bill>();

            // One service instance is used both to fetch existing bills and to save every bill in
            // this call.
            var billService = new ServiceBillService(ConnectionData.Configuration, null, ConnectionData.AuthKey);

            var bills = model.GetTable<Bill>().ToArray<Bill>();

            // A single unapproved bill aborts the whole batch by throwing, before any bill is
            // posted.
            if (bills.Any(x => x.ApprovalStatus != BillApprovalStatus.Approved))
                throw new ObmeLor.Core.Postable.PostFailedMessageException("We can't process unapproved bills; please approve all bills before processing.");

            // Suppliers are keyed by ID for lookup from each bill; ToDictionary throws if an ID
            // appears twice.
            var suppliers = model.GetTable<Supplier>("Bill_Supplier").ToObjects<Supplier>().ToDictionary(x => x.ID);

            // Lines are grouped under their parent Bill ID. A bill with no lines gets no entry
            // here and is later given an empty line set.
            var lines = model.GetTable<BillLine>("Bill_BillLine").ToObjects<BillLine>().GroupBy(x => x.Bill.ID).ToDictionary(x => x.Key, x => x.ToArray());

            foreach (var bill in bills)
            {
                var isNew = false;

                ServiceBill myobBill;
                // Find original bill via UID
                if (Guid.TryParse(bill.PostedReference, out var billUID))
                {
                    // A failed fetch fails only this bill; the rest of the batch continues.
                    if (!MYOBPosterUtils.Get(billService, ConnectionData, billUID).Get(out myobBill, out var ex))
                    {
                        CoreUtils.LogException("", ex, $"Failed to find Bill in MYOB with id {billUID}");
                        result.AddFailed(bill, $"Failed to find Bill in MYOB with id {billUID}: {ex.Message}");
                        continue;
                    }
                }
                else
                {
                    // A PostedReference that is empty or not a GUID means the bill has not been
                    // posted yet, so a new MYOB bill is built.
                    myobBill = new();
                    isNew = true;
                }

                // The same bill number also fills SupplierInvoiceNumber below, with a limit of 255
                // instead of 13.
                myobBill.Number = CoreUtils.Truncate(bill.Number, 13);

                // The date defaults to today with an Unspecified kind. It stays today whenever
                // there is no PaymentDate, even if BillDate is set.
                var date = DateTime.SpecifyKind(DateTime.Today, DateTimeKind.Unspecified);

                int terms;

                // Terms are days from the bill date to the payment date. A bill dated day 1 and
                // due day 31 gives 30. A payment date earlier than the bill date clamps to 0, and
                // anything over 999 clamps to 999.
                if (bill.PaymentDate == default)
                    terms = 0;
                else
                {
                    if (bill.BillDate != default)
                        date = bill.BillDate.Date;
                    else if (bill.AccountingDate != default)
                        date = bill.AccountingDate.Date;

                    terms = Math.Clamp((bill.PaymentDate.Date - date).Days, 0, 999);
                }

                myobBill.Date = date;
                // On a fetched bill the existing Terms object is kept, and only these two fields
                // are overwritten.
                myobBill.Terms ??= new();
                myobBill.Terms.PaymentIsDue = TermsPaymentType.InAGivenNumberOfDays;
                myobBill.Terms.BalanceDueDate = terms;
                myobBill.SupplierInvoiceNumber = CoreUtils.Truncate(bill.Number, 255);

                // If the supplier row is missing, the bill is still posted; a fetched bill keeps
                // its current supplier, while a new bill gets none.
                if (suppliers.TryGetValue(bill.Supplier.ID, out var supplier))
                {
                    if (!SupplierMYOBPoster.MapSupplier(ConnectionData, supplier, GlobalSettings).Get(out var supplierUID, out var ex))
                    {
                        CoreUtils.LogException("", ex, $"Error while posting bill {bill.ID}");
                        result.AddFailed(bill, ex.Message);
                        continue;
                    }
                    myobBill.Supplier ??= new();
                    myobBill.Supplier.UID = supplierUID;

                    // The supplier is returned as a fragment with its PostedStatus, so changes
                    // MapSupplier made to it are reported with the result.
                    result.AddFragment(supplier, supplier.PostedStatus);
                }

                // Totals are sent tax-inclusive, which matches each line Total coming from IncTax.
                myobBill.IsTaxInclusive = true;
                myobBill.IsReportable = true;

                // A fetched bill keeps its existing freight tax code; only a new bill gets the
                // default one.
                if (isNew)
                {
                    // Need a tax code if this is a new bill
                    if (!MYOBPosterUtils.GetDefaultTaxCode(this).Get(out var taxCodeUID, out var ex))
                    {
                        result.AddFailed(bill, ex.Message);
                        continue;
                    }
                    myobBill.FreightTaxCode ??= new();
                    myobBill.FreightTaxCode.UID = taxCodeUID;
                }

                myobBill.Comment = CoreUtils.Truncate(bill.Description, 2000);


                if (lines.TryGetValue(bill.ID, out var myobLines))
                {

                    // The array is filled by index. If any line fails, the loop breaks and the
                    // bill is failed, so a partly filled array is never assigned to the bill.
                    var myobLineSet = new ServiceBillLine[myobLines.Length];

                    // Holds the first line error. The loop stops at that line, and the message
                    // fails the whole bill.
                    string? error = null;
                    for (int i = 0; i < myobLines.Length; i++)
                    {
                        var billLine = myobLines[i];
                        var myobLine = new ServiceBillLine();
                        myobLine.Type = InvoiceLineType.Transaction;
                        myobLine.Description = CoreUtils.Truncate(billLine.Description, 1000);

                        if (billLine.PurchaseGL.ID == Guid.Empty)
                        {
                            error = "Not all lines have a PurchaseGL code set.";
                            break;
                        }

                        // A GUID in PostedReference is used as the account UID directly. Otherwise
                        // the account is found by GL code, and the UID is returned as a fragment
                        // on the GL code's ID.
                        if (!Guid.TryParse(billLine.PurchaseGL.PostedReference, out var purchaseGLId))
                        {
                            if (AccountMYOBUtils.GetAccount(ConnectionData, billLine.PurchaseGL.Code).Get(out purchaseGLId, out var ex))
                            {
                                result.AddFragment(
                                    new GLCode()
                                    {
                                        PostedReference = purchaseGLId.ToString()
                                    }.SetID(billLine.PurchaseGL.ID)
                                );
                            }
                            else
                            {
                                CoreUtils.LogException("", ex);
                                error = ex.Message;
                                break;
                            }
                        }

                        myobLine.Account ??= new();
                        myobLine.Account.UID = purchaseGLId;

                        // IncTax is rounded to two places with Math.Round's default to-even rule,
                        // so 10.125 becomes 10.12.
                        myobLine.Total = Math.Round(Convert.ToDecimal(billLine.IncTax),2);
                        myobLine.TotalForeign = 0;

                        if (billLine.TaxCode.ID == Guid.Empty)
                        {
                            error = "Not all lines have a TaxCode set.";
                            break;
                        }
                        // A tax code without a posted UID is looked up by its Code. An Empty UID
                        // from the lookup counts as not found, the same as a failed call.
                        if (!Guid.TryParse(billLine.TaxCode.PostedReference, out var taxCodeUid))
                        {
                            if (!MYOBPosterUtils.GetUID<TaxCodeService, MYOBTaxCode>(ConnectionData, Filter<MYOBTaxCode>.Where(x => x.Code).IsEqualTo(billLine.TaxCode.Code)).Get(out taxCodeUid, out var ex))
                            {
                                CoreUtils.LogException("", ex, $"Failed to find TaxCode in MYOB with code {billLine.TaxCode.Code}");
                                error = $"Failed to find TaxCode in MYOB with code {billLine.TaxCode.Code}: {ex.Message}";
                                break;
                            }

                            if (taxCodeUid == Guid.Empty)
                            {
                                error = $"Failed to find TaxCode in MYOB with code {billLine.TaxCode.Code}";
                                break;
                            }

                            result.AddFragment(
                                new Selnoto.Classes.TaxCode()
                                {
                                    PostedReference = taxCodeUid.ToString()
                                }.SetID(billLine.TaxCode.ID)
                            );
                        }
                        myobLine.TaxCode ??= new();
                        myobLine.TaxCode.UID = taxCodeUid;


                        // The script hook runs only after the line is fully mapped, so it sees,
                        // and can change, the final account, total and tax code.
                        if (!ProcessBillLine(model, billLine, myobLine).Get(out var lineEx))
                        {
                            error = lineEx.Message;
                            break;
                        }

                        myobLineSet[i] = myobLine;
                    }
                    if (error != null)
                    {
                        result.AddFailed(bill, error);
                        continue;
                    }

                    // This replaces any lines a fetched bill already had with the lines built
                    // here.
                    myobBill.Lines = myobLineSet;
                }
                else
                {
                    // With no lines in the model, a fetched bill's existing lines are replaced by
                    // an empty set.
                    myobBill.Lines = [];
                }

                // ProcessBill runs after the lines are assigned, and a script failure skips the
                // save. On success the returned UID is stored in PostedReference, so the next post
                // fetches and updates this bill instead of creating a new one.
                if (!ProcessBill(model, bill, myobBill).Get(out var scriptEx))
                    result.AddFailed(bill, scriptEx.Message);
                else if (MYOBPosterUtils.Save(billService, ConnectionData, myobBill).Get(out var resultBill, out var postEx))
                {
                    bill.PostedReference = resultBill.UID.ToString();
                    result.AddSuccess(bill);
                }
                else
                {
                    CoreUtils.LogException("", postEx, $"Error while posting purchase order {bill.ID}");
                    result.AddFailed(bill, postEx.Message);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Binds the Bill type, its poster and its settings into the MYOB poster engine.
    /// </summary>
    public class BillMYOBPosterEngine<T> : MYOBPosterEngine<Bill, BillMYOBPoster, BillMYOBPosterSettings>
    {

    }
}
