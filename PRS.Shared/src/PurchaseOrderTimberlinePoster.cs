/*
 * Turns purchase orders into Timberline commitment records. BeforePost picks which tables and
 * columns the data model loads. DoProcess builds one header per order, with a line for each item's
 * unallocated remainder and a line for each allocation. Process writes the headers and lines to a
 * CSV file the user chooses, then reads a rejection file and fails the orders named in it. An
 * optional script runs at BeforePost, for every header and line, and at AfterPost; a false result
 * from the header or line hook fails that whole order. Line numbers live in each fragment's
 * PostedReference and are filled with the lowest free number where missing or duplicated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

using Selnoto.Classes;

using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.TypeConversion;

using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Poster.Timberline;
using ObmeLor.Scripting;
using ObmeLor.Wpf;

using Microsoft.Win32;

using MYOB.AccountRight.SDK.Contracts.Version2.Inventory;

namespace PRS.Shared
{
    /// <summary>
    /// Script and Settings are assigned from outside; while Script is null every hook passes and
    /// BeforePost/AfterPost do nothing extra.
    /// </summary>
    public class PurchaseOrderTimberlinePoster : ITimberlinePoster<PurchaseOrder, PurchaseOrderTimberlineSettings>
    {
        public ScriptDocument? Script { get; set; }
        
        public PurchaseOrderTimberlineSettings? Settings { get; set; }

        public PurchaseOrderTimberlinePoster()
        {
            
        }
       
        public bool BeforePost(IDataModel<PurchaseOrder> model)
        {

            // Company logo, company information and employee tables are not loaded by default,
            // while the item table is, under the alias DoProcess reads it by; renaming that alias
            // here requires the same change in DoProcess.
            model.SetIsDefault<Document>(false, "CompanyLogo");
            model.SetIsDefault<CoreTable>(false, "CompanyInformation");
            model.SetIsDefault<Employee>(false);
            model.SetIsDefault<PurchaseOrderItem>(true, "PurchaseOrder_PurchaseOrderItem");
            
            // Only the fields DoProcess reads are loaded; ClosedDate is needed because a closed
            // order is detected by it being set.
            model.SetColumns(
                Columns.None<PurchaseOrder>()
                    .Add(x => x.ID)
                    .Add(x => x.PONumber)
                    .Add(x => x.Description)
                    .Add(x => x.Supplier.Code)
                    .Add(x => x.IssuedDate)
                    .Add(x => x.ClosedDate));

            // Item columns are extended with the dimension columns so the dimension conversion in
            // DoProcess has its inputs.
            model.SetColumns(
                Selnoto.Classes.Dimensions.AddDimensionsColumns(Columns.None<PurchaseOrderItem>()
                .Add(x => x.ID)
                .Add(x => x.PurchaseOrder.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.Description)
                .Add(x => x.ReceivedDate)
                .Add(x => x.CostCentre.Code)
                .Add(x => x.TaxCode.Code)
                .Add(x => x.Qty)
                .Add(x => x.Cost)
                .Add(x => x.IncTax)
                .Add(x => x.Job.JobNumber), 
                    x => x.Dimensions), 
                "PurchaseOrder_PurchaseOrderItem");

            // Allocations are loaded as a child of the item table, joined by item ID, under the
            // alias "Allocations" that DoProcess reads.
            model.AddChildTable<PurchaseOrderItem, PurchaseOrderItemAllocation>(
                x => x.ID,
                x => x.Item.ID,
                null,
                Columns.None<PurchaseOrderItemAllocation>()
                .Add(x => x.ID)
                .Add(x => x.PostedReference)
                .Add(x => x.Item.ID)
                .Add(x => x.Quantity)
                .Add(x => x.Job.JobNumber),
                parentalias:"PurchaseOrder_PurchaseOrderItem", 
                childalias:"Allocations");
            
            // Runs after the tables and columns are set, so the script can still change what is
            // loaded.
            Script?.Execute("Module", "BeforePost", [model]);

            return true;
        }

        private bool ProcessHeader(IDataModel<PurchaseOrder> model, PurchaseOrder purchaseOrder, PurchaseOrderTimberlineHeader header)
        {
            // With no script the result is true, so the header is kept as built.
            return Script?.Execute("Module", "ProcessHeader", [model, purchaseOrder, header]) ?? true;
        }

        private bool ProcessLine(IDataModel<PurchaseOrder> model, PurchaseOrderItem purchaseOrderItem, PurchaseOrderItemAllocation? allocation, PurchaseOrderTimberlineLine line)
        {
            return Script?.Execute("Module", "ProcessLine", [model, purchaseOrderItem, allocation, line]) ?? true;
        }

        private PurchaseOrderTimberlineResult DoProcess(IDataModel<PurchaseOrder> model)
        {
            var result = new PurchaseOrderTimberlineResult();

            // Items are grouped by order ID and allocations by item ID, so each order and item
            // finds its rows by dictionary lookup instead of rescanning the tables.
            var purchaseOrderItems = model.GetTable<PurchaseOrderItem>("PurchaseOrder_PurchaseOrderItem")
                .ToObjects<PurchaseOrderItem>()
                .GroupBy(x => x.PurchaseOrder.ID)
                .ToDictionary(x => x.Key, x => x.ToList());
            
            var allocations = model.GetTable<PurchaseOrderItemAllocation>("Allocations")
                .ToObjects<PurchaseOrderItemAllocation>()
                .GroupBy(x => x.Item.ID)
                .ToDictionary(x => x.Key, x => x.ToList());
            
            foreach (var purchaseOrder in model.GetTable<PurchaseOrder>().ToObjects<PurchaseOrder>())
            {

                // Closed is true whenever ClosedDate holds anything other than DateTime.MinValue.
                var purchaseOrderTimberlineHeader = new PurchaseOrderTimberlineHeader
                {
                    CommitmentID = purchaseOrder.PONumber,
                    CommitmentType = PurchaseOrderTimberlineCommitmentType.PO,
                    Description = purchaseOrder.Description,
                    VendorID = purchaseOrder.Supplier.Code,
                    Date = purchaseOrder.IssuedDate,
                    Closed = purchaseOrder.ClosedDate != DateTime.MinValue
                };
                // A rejected header skips the order entirely: no lines are built and none of its
                // items become fragments.
                if (!ProcessHeader(model, purchaseOrder, purchaseOrderTimberlineHeader))
                {
                    result.AddFailed(purchaseOrder, "Failed by script.");
                    continue;
                }
                // Holds the line numbers already taken; it is new for each order, so numbers only
                // need to be unique within one order.
                var set = new HashSet<int>();
                var purchaseOrderItemsForPurchaseOrder = purchaseOrderItems.GetValueOrDefault(purchaseOrder.ID)?.ToList() ?? [];
                var data = new List<LineData>();

                foreach (var poi in  purchaseOrderItemsForPurchaseOrder)
                {
                    var dim = Selnoto.Classes.Dimensions.Copy<StockDimensions>(poi.Dimensions);

                    var realCost = poi.Cost;
                    var realQty = poi.Qty;

                    // Conversion works on local copies of quantity and cost, so poi.Qty and
                    // poi.Cost stay as loaded; the converted values travel in LineData as POQty
                    // and POCost.
                    PRSDimensionUtils.DimensionUtils.ConvertDimensions(dim, ref realQty, ref realCost, Client<ProductDimensionUnit>.Provider);
                    if(!allocations.TryGetValue(poi.ID, out var poiAllocations))
                        poiAllocations = [];

                    // The item keeps whatever quantity its allocations do not take: Qty 10 with
                    // allocations 4 and 3 gives an item line of 3 plus allocation lines of 4 and
                    // 3; allocations summing to exactly 10 leave no item line, while
                    // over-allocation gives a negative item line.
                    var baseQty = poi.Qty - poiAllocations.Sum(x => x.Quantity);

                    if (baseQty != 0)
                    {
                        data.Add(new LineData(poi, realCost, realQty, dim, poi, baseQty ));
                    }
                    

                    foreach (var allocation in poiAllocations)
                    {
                        
                        data.Add(new LineData(poi, realCost, realQty, dim, allocation, allocation.Quantity));
                    }
                }

                // First pass: numeric references are claimed in order, and any number already
                // claimed by an earlier line is cleared so the second pass renumbers that line.
                foreach (var line in data)
                {
                    if (int.TryParse(line.Item.PostedReference, out var ln) && !set.Add(ln))
                    {
                        MessageWindow.Warn($"Warning: Multiple PurchaseOrder Items have the same line number for export; the line number for '{line.POItem.Description}' will be changed in the export.",
                            title: "Warning");
                        Logger.Send(LogType.Error, "", $"Purchase Order Post: Multiple POItems with the same Line Number; changing line number of POItem {(line.Item as Entity)!.ID}");
                        line.Item.PostedReference = "";
                    }
                }

                var success = true;
                foreach (var line in data)
                {
                    
                    // Second pass gives every line without a numeric reference the lowest unused
                    // number and writes it back: references "1", "3", "", "1" become 1, 3, 2 and
                    // 4.
                    if (!int.TryParse(line.Item.PostedReference, out var lineNum))
                    {
                        lineNum = 1;
                        while (set.Contains(lineNum))
                            lineNum++;
                        set.Add(lineNum);
                        line.Item.PostedReference = lineNum.ToString();
                    }
                    
                    // Amount prorates the item's tax-inclusive total by this line's share of the
                    // converted quantity: IncTax 110, POQty 10 and Qty 4 give 44. Units, UnitCost
                    // and Amount are rounded to four decimals.
                    var purchaseOrderTimberlineLine = new PurchaseOrderTimberlineLine
                    {
                        CommitmentID = purchaseOrder.PONumber,
                        ItemNumber = lineNum,
                        Description = line.POItem.Description,
                        DeliveryDate = line.POItem.ReceivedDate,
                        TaxGroup = line.POItem.TaxCode.Code,
                        Units = Math.Round(line.Qty, 4),
                        UnitCost = Math.Round(line.POCost, 4),
                        UnitDescription = line.PODimensions.UnitSize,
                        Amount = Math.Round(line.POItem.IncTax * line.Qty / line.POQty, 4)
                    };
                    // Allocation lines take the allocation's job; the item's own remainder line
                    // takes the item's job.
                    var allocation = line.Item as PurchaseOrderItemAllocation;
                    if (allocation != null)
                    {
                        purchaseOrderTimberlineLine.Job = allocation.Job.JobNumber;
                    }
                    else
                    {
                        purchaseOrderTimberlineLine.Job = line.POItem.Job.JobNumber;
                    }

                    // A cost code is only sent when the line has a job.
                    if (!purchaseOrderTimberlineLine.Job.IsNullOrWhiteSpace())
                    {
                        purchaseOrderTimberlineLine.CostCode = line.POItem.CostCentre.Code;
                    }

                    // One rejected line fails the whole order; lines already added to the header
                    // are never written, because only successful orders reach the export.
                    if (!ProcessLine(model, line.POItem, allocation, purchaseOrderTimberlineLine))
                    {
                        success = false;
                        break;
                    }

                    purchaseOrderTimberlineHeader.Lines.Add(purchaseOrderTimberlineLine);
                }

                // Fragments are recorded only when every line of the order passed, so their
                // PostedReference numbers are tied to this post.
                if (success)
                {
                    foreach (var line in data)
                    {
                        result.AddFragment(line.Item);
                    }

                    result.AddSuccess(purchaseOrder, purchaseOrderTimberlineHeader);
                }
                else
                {
                    result.AddFailed(purchaseOrder, "Failed by script.");
                }
            }
            return result;
        }
        
        public IPostResult<PurchaseOrder> Process(IDataModel<PurchaseOrder> model)
        {
            // Lines are built before the save dialog opens, so every script hook has already run
            // even if the user then cancels.
            var result = DoProcess(model);

            var dialog = new SaveFileDialog
            {
                Filter = "CSV Files (*.csv)|*.csv"
            };
            if (dialog.ShowDialog() == true)
            {
                // The CSV is written without a header row, each header record followed directly by
                // its own line records.
                using (var stream = new StreamWriter(dialog.FileName))
                using (var file = new CsvWriter(stream, CultureInfo.InvariantCulture, false))
                {
                    foreach (var purchaseOrderTimberlineHeader in result.Exports)
                    {
                        file.WriteRecord(purchaseOrderTimberlineHeader);
                        // Additional fields are placed by column index, with empty fields padding
                        // the gap: if the record ends at index 10 and the fields are {12:"A",
                        // 15:"B"}, the output adds "", "", "A", "", "", "B". A key below the
                        // current index is written straight after without padding.
                        var idx = file.Index;
                        foreach (var (o, str) in purchaseOrderTimberlineHeader.AdditionalFields.OrderBy(x => x.Key))
                        {
                            for (; idx < o; idx++)
                            {
                                file.WriteField("");
                            }
                            file.WriteField(str);
                            idx++;
                        }
                        file.NextRecord();
                        foreach (var purchaseOrderTimberlineLine in purchaseOrderTimberlineHeader.Lines)
                        {
                            file.WriteRecord(purchaseOrderTimberlineLine);
                            idx = file.Index;
                            foreach (var (o, str) in purchaseOrderTimberlineLine.AdditionalFields.OrderBy(x => x.Key))
                            {
                                for (; idx < o; idx++)
                                {
                                    file.WriteField("");
                                }
                                file.WriteField(str);
                                idx++;
                            }
                            file.NextRecord();
                        }
                    }
                }
                // Repeats until a rejection file is read, the user cancels, or the user confirms
                // the post succeeded without one.
                do
                {
                    var response = new OpenFileDialog()
                    {
                    
                        InitialDirectory = Path.GetDirectoryName(dialog.FileName),
                        FileName = "JCREJECT.JCC",
                    
                        Filter = "Rejected Item Files (*.jcc) | *.jcc;*.JCC | All Files (*.*) | *.*",
                        Title = "Please select JCREJECT.JCC"
                    };
                    if (response.ShowDialog() == true)
                    {
                        using (var stream = new StreamReader(response.FileName))
                        using (var file = new CsvReader(stream, new CsvConfiguration(CultureInfo.InvariantCulture){HasHeaderRecord = false}, false))
                        {
                            while (file.Read())
                            {
                                var type = file.GetField(0);
                                // The first field tells the record type: "C" for headers and "CI"
                                // for lines; any other type is skipped.
                                if (type == "C")
                                {
                                    var header = file.GetRecord<PurchaseOrderTimberlineHeader>();
                                    if (header != null)
                                    {
                                        // The rejected record is matched to a successful order by
                                        // CommitmentID; result entries without a header never
                                        // match, and a match marks the whole order as failed.
                                        var purchaseOrder = result.Items.FirstOrDefault(x => x.Item2?.CommitmentID.Equals(header.CommitmentID) ?? false);
                                        if (purchaseOrder != null)
                                        {
                                            ((IPostable)purchaseOrder.Item1).FailPost("");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Send(LogType.Error, "", "PO Timberline export: Unable to parse header from CSV line in rejection file.");
                                        MessageBox.Show("Invalid line in file; skipping.");
                                    }
                                }
                                else if (type == "CI")
                                {
                                    var line = file.GetRecord<PurchaseOrderTimberlineLine>();
                                    if (line != null)
                                    {
                                        var purchaseOrder = result.Items.FirstOrDefault(x =>
                                                x.Item2?.CommitmentID.Equals(line.CommitmentID) ?? false);
                                        if (purchaseOrder != null)
                                        {
                                            ((IPostable)purchaseOrder.Item1).FailPost("");
                                        }
                                    }
                                    else
                                    {
                                        Logger.Send(LogType.Error, "", "PO Timberline export: Unable to parse line from CSV line in rejection file.");
                                        MessageBox.Show("Invalid line in file; skipping.");
                                    }
                                }
                            }
                        }
                        // Reading a rejection file ends the export without the success question.
                        return result;
                    }
                    else
                    {
                        if (MessageBox.Show("Do you wish to cancel the export?", "Cancel Export?",
                                MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                        {
                            // Confirming cancellation aborts the post; answering No falls through
                            // to the success question.
                            throw new ObmeLor.Core.Postable.PostCancelledException();
                        }
                    }
                } while (MessageBox.Show("Did everything post successfully?", "Successful?",
                             MessageBoxButton.YesNo) != MessageBoxResult.Yes);

                return result;
            }
            // Closing the save dialog without a file aborts the post before anything is written.
            throw new ObmeLor.Core.Postable.PostCancelledException(); 
        }

        /// <summary>
        /// One export line: the item with its converted cost, quantity and dimensions, the fragment
        /// that receives the line number (the item itself or one allocation), and the quantity this
        /// line covers.
        /// </summary>
        private class LineData(
            PurchaseOrderItem poItem,
            double poCost,
            double poQty,
            StockDimensions poDim,
            IPostableFragment<PurchaseOrder> item,
            double qty)
        {

            public PurchaseOrderItem POItem { get; set; } = poItem;
            public double POCost { get; set; } = poCost;
            public double POQty { get; set; } = poQty;
            public StockDimensions PODimensions { get; set; } = poDim;
            public IPostableFragment<PurchaseOrder> Item { get; set; } = item;
            public double Qty { get; set; } = qty;
        }
        
        public void AfterPost(IDataModel<PurchaseOrder> model, IPostResult<PurchaseOrder> result)
        {
            // Only the model is passed to the script; the post result is not.
            Script?.Execute("Module", "AfterPost", [model]);
        }
    }

    /// <summary>
    /// Binds the engine to purchase orders and their Timberline settings without adding behaviour.
    /// </summary>
    public class PurchaseOrderTimberlinePosterEngine<T> : TimberlinePosterEngine<PurchaseOrder, PurchaseOrderTimberlineSettings>
    {
        public PurchaseOrderTimberlinePosterEngine()
        {
            
        }
    }
}
