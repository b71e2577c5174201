/*
 * Turns approved bills into a Timberline accounts-payable CSV export and lets the user mark
 * rejected bills afterwards. BeforePost narrows the data model to bills, their lines, the linked
 * purchase order items and those items' allocations. DoProcess builds one header per bill and
 * splits each PO-linked line across its allocations. Process writes those headers and
 * distributions to a CSV file the user chooses, then reads a rejection file to fail the matching
 * bills. An optional script runs at every stage and can veto headers and lines. A converter writes
 * the commitment type enum as its integer value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;
using Selnoto.Classes;
using ObmeLor.Core;
using ObmeLor.Core.Postable;
using ObmeLor.Clients;
using ObmeLor.Poster.Timberline;
using ObmeLor.Scripting;
using Microsoft.Win32;
using PRSDimensionUtils;

namespace PRS.Shared
{
    public class BillTimberlinePoster : ITimberlinePoster<Bill, BillTimberlineSettings>
    {
        /// <summary>
        /// When null, every script hook is skipped, and ProcessHeader and ProcessLine accept
        /// everything.
        /// </summary>
        public ScriptDocument? Script { get; set; }
        public BillTimberlineSettings? Settings { get; set; }

        /// <summary>
        /// Clears the default flag on every table, then marks only the bill table and its line
        /// table as default. The child tables are chained by alias, Bill_BillLine to POItem to
        /// Allocations, and DoProcess looks each one up by these aliases.
        /// </summary>
        public bool BeforePost(IDataModel<Bill> model)
        {
            foreach (var (_, table) in model.ModelTables)
                table.IsDefault = false;
            
            model.SetIsDefault<Bill>(true);
            model.SetIsDefault<BillLine>(true, "Bill_BillLine");
            
            // ApprovalStatus is loaded because DoProcess rejects the whole batch if any bill is
            // not approved.
            model.SetColumns<Bill>(Columns.None<Bill>().Add(x => x.ID).Add(x=>x.Supplier.Code).Add(x=>x.Description)
                                   .Add(x=>x.Number).Add(x=>x.IncTax).Add(x=>x.Tax)
                                   .Add(x=>x.BillDate).Add(x=>x.AccountingDate).Add(x=>x.PaymentDate)
                                   .Add(x=>x.ApprovalStatus));
            
            model.SetColumns<BillLine>(Columns.None<BillLine>().Add(x=>x.ID).Add(x=>x.Bill.ID)
                                           .Add(x=>x.TaxCode.Code).Add(x=>x.CostCentre.Code)
                                           .Add(x=>x.IncTax).Add(x=>x.Tax).Add(x=>x.Description)
                                           .Add(x=>x.PurchaseGL.Code).Add(x=>x.OrderItem.ID).Add(x=>x.Job.JobNumber), 
                "Bill_BillLine");

            // Links each bill line to its purchase order item by OrderItem.ID. Dimension columns
            // are loaded so DoProcess can convert the PO quantity and cost.
            model.AddChildTable<BillLine, PurchaseOrderItem>(x => x.OrderItem.ID, x => x.ID,
                null,
                Columns.None<PurchaseOrderItem>().Add(x => x.ID)
                    .Add(x => x.PurchaseOrder.PONumber)
                    .Add(x => x.Qty).Add(x => x.Description).Add(x => x.Cost)
                    .Add(x => x.CostCentre.Code).Add(x => x.PurchaseGL.Code).Add(x=>x.PostedReference)
                    .Add(x=>x.Job.ID).Add(x=>x.Job.JobNumber)
                    .AddDimensionsColumns(x => x.Dimensions, Dimensions.ColumnsType.FromColumns),
                    null, true, "Bill_BillLine", "POItem");

            // Allocations are joined to POItem by Item.ID. DoProcess sums their Quantity to find
            // how much of the item is left unallocated.
            model.AddChildTable<PurchaseOrderItem, PurchaseOrderItemAllocation>(x => x.ID, x => x.Item.ID,
                null,
                Columns.None<PurchaseOrderItemAllocation>().Add(x => x.Item.ID)
                    .Add(x => x.Quantity).Add(x => x.PostedReference).Add(x=>x.Job.ID).Add(x=>x.Job.JobNumber),
                null, true, "POItem", "Allocations");
            
            // The script receives the model after the defaults above are set, so it can still
            // change tables or columns.
            Script?.Execute("Module", "BeforePost", new object[] { model });
            
            return true;
        }
        
        /// <summary>
        /// Describes one distribution to emit for a PO-linked bill line. It holds the job, the
        /// converted PO cost and quantity that every split of the item shares, the source fragment
        /// whose PostedReference is used (the item itself or one allocation), and the quantity this
        /// split covers.
        /// </summary>
        private class LineData
        {
            public LineData(IJob job, double poCost, double poQty, IPostableFragment<PurchaseOrder> item, double qty)
            {
                Job = job;
                POCost = poCost;
                POQty = poQty;
                Item = item;
                Qty = qty;
            }
            public IJob Job { get; set; }
            public double POCost { get; set; }
            public double POQty { get; set; }
            public IPostableFragment<PurchaseOrder> Item { get; set; }
            public double Qty { get; set; }
        }
        
        /// <summary>
        /// Without a script the header is accepted. A false return makes DoProcess fail the bill.
        /// </summary>
        private bool ProcessHeader(IDataModel<Bill> model, Bill bill, BillTimberlineHeader header)
        {
            return Script?.Execute("Module", "ProcessHeader", new object[] { model, bill, header }) ?? true;
        }
        /// <summary>
        /// The item and allocation are null for lines that are not linked to a loaded PO item. The
        /// allocation is also null for the item's own remainder split.
        /// </summary>
        private bool ProcessLine(IDataModel<Bill> model, BillLine bill, PurchaseOrderItem? item, PurchaseOrderItemAllocation? allocation, BillTimberlineDistribution distribution)
            => Script?.Execute("Module", "ProcessLine", new object?[] { model, bill, item, allocation, distribution }) ?? true;
        
        /// <summary>
        /// Lines are grouped by bill ID, PO items are keyed by ID, and allocations are grouped by
        /// item ID. A bill succeeds only if its header and every distribution pass the script. Only
        /// then are its lines recorded as fragments.
        /// </summary>
        private BillTimberlineResult DoProcess(IDataModel<Bill> model)
        {
            var result = new BillTimberlineResult();
            
            var billlines = model.GetTable<BillLine>("Bill_BillLine").ToObjects<BillLine>().GroupBy(x=>x.Bill.ID).ToDictionary(x=>x.Key,x=>x.ToList());
            var poitems = model.GetTable<PurchaseOrderItem>("POItem").ToObjects<PurchaseOrderItem>().ToDictionary(x=>x.ID,x=>x);
            var allocations = model.GetTable<PurchaseOrderItemAllocation>("Allocations").ToObjects<PurchaseOrderItemAllocation>().GroupBy(x=>x.Item.ID).ToDictionary(x=>x.Key,x=>x.ToList());

            var bills = model.GetTable<Bill>().ToObjects<Bill>();
            // Every bill is checked before any is processed, so a single unapproved bill stops the
            // whole batch with no partial result.
            if(bills.Any(x=>x.ApprovalStatus != BillApprovalStatus.Approved))
                throw new PostFailedMessageException("We can't process unapproved bills; please approve all bills before processing.");
            
            foreach (var bill in bills)
            {
                // The check is on string length, so a 16-character number fails only this bill and
                // the loop moves on to the next one.
                if (bill.Number.Length > 15)
                {
                    result.AddFailed(bill, "Bill Number cannot be more than 15 digits in length.");
                    continue;
                }
                
                // Amounts are rounded to 4 decimals. The bill date fills both the invoice date and
                // the discount date.
                var header = new BillTimberlineHeader
                {
                    Vendor = bill.Supplier.Code,
                    Invoice = bill.Number,
                    Description = bill.Description,
                    Amount = Math.Round(bill.IncTax, 4),
                    Tax = Math.Round(bill.Tax, 4),
                    InvoiceDate = bill.BillDate,
                    DiscountDate = bill.BillDate,
                    PaymentDate = bill.PaymentDate,
                    AccountingDate = bill.AccountingDate
                };
                
                if (!ProcessHeader(model, bill, header))
                {
                    result.AddFailed(bill, "Failed by script.");
                    continue;
                }

                var success = true;

                // A bill with no lines still yields a header with no distributions.
                var billLines = billlines.GetValueOrDefault(bill.ID) ?? new List<BillLine>();
                // Builds the base distribution from the bill line's own GL, tax code and
                // description. PO-linked splits then override the expense account and description.
                BillTimberlineDistribution CreateLine(BillLine billLine) => new()
                    { ExpenseAccount = billLine.PurchaseGL.Code, TaxGroup = billLine.TaxCode.Code, Description = billLine.Description };
                
                foreach (var billLine in billLines)
                {
                    var DataList = new List<LineData>();
                    // Only lines whose order item was loaded into POItem are split. Every other
                    // line takes the else branch and posts whole.
                    if (poitems.TryGetValue(billLine.OrderItem.ID, out var item))
                    {
                        // ConvertDimensions rewrites poQty and poCost by ref. Working on a copy of
                        // the dimensions leaves the item's own dimensions untouched.
                        var convertdim = item.Dimensions.Copy<StockDimensions>();
                        var (poCost, poQty) = (item.Cost, item.Qty);
                        DimensionUtils.ConvertDimensions(convertdim, ref poQty, ref poCost, Client<ProductDimensionUnit>.Provider);
                        if (allocations.TryGetValue(billLine.OrderItem.ID, out var alloc))
                        {
                            // The quantity not covered by allocations goes to the item's own job.
                            // For example, poQty 10 with allocations of 3 and 4 gives a remainder
                            // split of 3 plus splits of 3 and 4. If the allocations total 10, no
                            // remainder split is added.
                            var qty = poQty - alloc.Sum(x => x.Quantity);
                            if(qty != 0)
                                DataList.Add(new LineData(item.Job, poCost, poQty, item, qty));
                            DataList.AddRange(alloc.Select(x => new LineData(x.Job, poCost, poQty, x, x.Quantity)));
                        }
                        else
                        {
                            // With no allocations, a single split covers the full converted
                            // quantity.
                            DataList.Add(new LineData(item.Job, poCost, poQty, item, poQty));
                        }

                        foreach (var data in DataList)
                        {
                            var distro = CreateLine(billLine);

                            // The commitment and expense account come from the PO item and replace
                            // the bill line's GL.
                            distro.Commitment = item.PurchaseOrder.PONumber;
                            distro.ExpenseAccount = item.PurchaseGL.Code;
                            
                            // The job and cost code are set only when the split carries a job.
                            if (data.Job.ID != Guid.Empty)
                            {
                                distro.Job = data.Job.JobNumber;
                                distro.CostCode = item.CostCentre.Code;
                            }
                            // Only a numeric PostedReference becomes the commitment line number.
                            // It is also copied onto the bill line, so when there are several
                            // splits, the last numeric one remains.
                            if (int.TryParse(data.Item.PostedReference, out var num))
                            {
                                distro.CommitmentLineItem = num;
                                billLine.PostedReference = data.Item.PostedReference;
                            }
                            distro.Units = Math.Round(data.Qty, 4);
                            distro.UnitCost = Math.Round(data.POCost, 4);
                            // Uses the item's description unless it is whitespace, in which case
                            // the bill line's description is kept.
                            distro.Description = item.Description.NotWhiteSpaceOr(distro.Description);
                            // Tax and amount are prorated by the split's share of the converted PO
                            // quantity. For example, bill IncTax 110 with Qty 3 of POQty 10 gives
                            // an amount of 33.
                            distro.Tax = Math.Round(billLine.Tax * data.Qty / data.POQty, 4);
                            distro.Amount = Math.Round(billLine.IncTax * data.Qty / data.POQty, 4);
                        // This break leaves only the loop over this line's splits. Later bill
                        // lines are still processed, but the bill will be failed, and splits
                        // already added stay in the header.
                        if(!ProcessLine(model, billLine, item, data.Item as PurchaseOrderItemAllocation, distro))
                        {
                            success = false;
                            break;
                        }
                        header.Distributions.Add(distro);
                        }
                    }
                    else
                    {
                        // This line posts whole, with the job and cost centre taken from the bill
                        // line itself.
                        var distro = CreateLine(billLine);
                        
                        distro.Job = billLine.Job.JobNumber;
                        distro.CostCode = billLine.CostCentre.Code;
                        distro.Amount = Math.Round(billLine.IncTax, 4);
                        distro.Tax = Math.Round(billLine.Tax, 4);
                        if(!ProcessLine(model, billLine, null, null, distro))
                        {
                            success = false;
                            // Here the break skips the bill's remaining lines.
                            break;
                        }
                        header.Distributions.Add(distro);
                    }
                }

                // Fragments carry any PostedReference copied onto the bill lines above.
                if (success)
                {
                    foreach (var billLine in billLines)
                        result.AddFragment(billLine);
                    result.AddSuccess(bill, header);
                }
                else
                    result.AddFailed(bill, "Failed by script.");
            }
            
            return result;
        }

        /// <summary>
        /// DoProcess runs before any dialog, so an unapproved batch throws before the user picks a
        /// file. Cancelling the save dialog throws PostCancelledException.
        /// </summary>
        public IPostResult<Bill> Process(IDataModel<Bill> model)
        {
            var result = DoProcess(model);

            var save = new SaveFileDialog();
            save.Filter = "CSV Files (*.csv)|*.csv";
            
            if (save.ShowDialog() == true)
            {
                using (var stream = new StreamWriter(save.FileName))
                using (var csv = new CsvWriter(stream, CultureInfo.InvariantCulture, false))
                {
                    foreach (var export in result.Exports)
                    {
                        csv.WriteRecord(export);
                        csv.NextRecord();
                        foreach (var distro in export.Distributions)
                        {
                            csv.WriteRecord(distro);
                            csv.NextRecord();
                        }
                    }
                }

                // Repeats until the user picks the rejection file, cancels the export, or confirms
                // everything posted. Answering No to both prompts reopens the file picker.
                while (true)
                {
                    
                    var open = new OpenFileDialog();
                    open.InitialDirectory = Path.GetDirectoryName(save.FileName);
                    open.FileName = "APREJECT.txt";
                    open.Filter = "All Files (*.*) | *.*";
                    open.Title = "Please select APREJECT.txt";
                    if (open.ShowDialog() == true)
                    {
                        using (var stream = new StreamReader(open.FileName))
                        using (var csv = new CsvReader(stream, new CsvConfiguration(CultureInfo.InvariantCulture)
                               {
                                   HasHeaderRecord = false
                               }))
                        {
                            // Counts every record read, including skipped ones, so the number in
                            // the message matches the file's row position.
                            int line = 1;
                            while (csv.Read())
                            {
                                string id = csv.GetField(0);
                                // Only rows whose first field is APIF are parsed as headers. Other
                                // rows are ignored.
                                switch (id)
                                {
                                    case "APIF":
                                    {
                                        // Header
                                        var header = csv.GetRecord<BillTimberlineHeader>();
                                        if (header != null)
                                        {
                                            // Matches on invoice number and fails only the first
                                            // matching result item, with an empty message.
                                            var found = result.Items.FirstOrDefault(x =>
                                                x.Item2?.Invoice.Equals(header.Invoice) ?? false);

                                            if (found != null)
                                                ((IPostable)found.Item1).FailPost("");
                                        }
                                        else
                                        {
                                            Logger.Send(LogType.Error, "",
                                                "Bill Timberline export: Unable to parse header from CSV line in rejection file.");
                                            MessageBox.Show(
                                                $"Invalid line {line} in file; skipping.");
                                        }

                                        break;
                                    }
                                }

                                line++;
                            }
                        }

                        // The result is returned with the rejected bills failed.
                        return result;
                    }
                    
                    if(MessageBox.Show("Do you wish to cancel the export?", "Cancel Export?", 
                           MessageBoxButton.YesNo) == MessageBoxResult.Yes) throw new PostCancelledException();
                    if(MessageBox.Show("Did everything post successfully?", "Successful?", 
                           MessageBoxButton.YesNo) == MessageBoxResult.Yes) break;
                }

                // Reached only when the user confirms everything posted, so the result is returned
                // unchanged.
                return result;
            }
            
            throw new PostCancelledException();
        }

        public void AfterPost(IDataModel<Bill> model, IPostResult<Bill> result)
        {
            // The script receives the model only, not the post result.
            Script?.Execute("Module", "AfterPost", new object[] { model });
        }
    }

    /// <summary>
    /// Enum.TryParse accepts either an enum name or a numeric string, and anything else falls back
    /// to the default converter. When writing, it emits the integer value, or an empty string for
    /// any other value, including null.
    /// </summary>
    public class POTimberlineCommitmentTypeConverter : DefaultTypeConverter
    {
        public override object? ConvertFromString(string? text, IReaderRow row, MemberMapData memberMapData)
        {
            if(Enum.TryParse(text, out PurchaseOrderTimberlineCommitmentType type)) 
                return type;
            return base.ConvertFromString(text, row, memberMapData);
        }

        public override string? ConvertToString(object? value, IWriterRow row, MemberMapData memberMapData)
        {
            if (value is PurchaseOrderTimberlineCommitmentType type)
                return ((int)type).ToString();
            return "";
        }
    }
}
