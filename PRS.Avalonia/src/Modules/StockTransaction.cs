/*
 * Models a move of stock from one holding to another, and turns transfers into saved stock
 * movements. The constructor copies the product, job, style, dimensions and average cost from the
 * source holding, while the allocations carry the quantities being moved. Display summarises how
 * the source and target differ in location, job and style, worded from one side's point of view.
 * StockTransactions holds a collection of these. For each Transfer in it, every positive
 * allocation becomes a linked pair of movements, an issue on the source and a receipt on the
 * target, saved under one shared batch ID.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Collections.Generic;

using ObmeLor.Core;
using ObmeLor.Clients;
using ObmeLor.Configuration;

using Selnoto.Classes;


namespace PRS.Avalonia.Modules;

/// <summary>
/// Selects the viewpoint for Display: Source shows the target's values ("To"), and Target shows the
/// source's values ("From").
/// </summary>
public enum StockTransactionView
{
    Source,
    Target
}

/// <summary>
/// Defines a transaction of stock from one StockHolding to another StockHolding
/// </summary>
public class StockTransaction
{
    public StockTransactionType Type { get; set; }

    public Guid TransactionID { get; set; }

    public StockTransactionAllocation[] Allocations { get; set; }

    /// <summary>
    /// Sums every allocation's quantity, so allocations of 2 and 3.5 give 5.5, and a null
    /// Allocations array gives 0.
    /// </summary>
    public double Quantity => Allocations?.Aggregate(0.0, (t, a) => t += a.Quantity) ?? 0.0;

    /// <summary>
    /// Date of transaction
    /// </summary>
    public DateTime Date { get; set; }

    public Guid JobID { get; set; }

    public Guid ProductID { get; set; }

    public string ProductCode { get; set; }

    public Guid StyleID { get; set; }

    public StockHoldingShell Source { get; set; }

    public StockHoldingShell Target { get; set; }

    public Guid DimensionsUnitID { get; set; }

    public double DimensionsHeight { get; set; }

    public double DimensionsWidth { get; set; }

    public double DimensionsLength { get; set; }

    public double DimensionsQuantity { get; set; }

    public double DimensionsWeight { get; set; }

    public double DimensionsValue { get; set; }

    public string DimensionsUnitSize { get; set; }

    public double Cost { get; set; }

    public Guid EmployeeID { get; set; }

    public string EmployeeName { get; set; }

    /// <summary>
    /// The source must be non-null because its fields are read at once. The cost is taken from the
    /// source's average cost, and Date uses local time.
    /// </summary>
    public StockTransaction(StockTransactionType type, StockHoldingShell source, StockHoldingShell target)
    {
        Type = type;
        TransactionID = Guid.NewGuid();
        Date = DateTime.Now;
        var src = source;
        JobID = src.JobID;
        ProductID = src.ProductID;
        ProductCode = src.ProductCode;
        StyleID = src.StyleID;
        DimensionsUnitID = src.DimensionsUnitID;
        DimensionsHeight = src.DimensionsHeight;
        DimensionsWidth = src.DimensionsWidth;
        DimensionsLength = src.DimensionsLength;
        DimensionsQuantity = src.DimensionsQuantity;
        DimensionsWeight = src.DimensionsWeight;
        DimensionsValue = src.DimensionsValue;
        DimensionsUnitSize = src.DimensionsUnitSize;
        Cost = src.AverageCost;
        
        Source = source;
        Target = target;
    }

    /// <summary>
    /// Builds one line per differing attribute and joins them with newlines. Source and Target are
    /// both dereferenced here, so both must be set.
    /// </summary>
    public string Display(StockTransactionView view)
    {
        var changes = new List<string>();
        if (Source.LocationID != Target.LocationID)
        {
            var from = $"From: {Source.LocationCode}";
            var to = $"To: {Target.LocationCode}";
            // From the source side the line names the destination, and from the target side it
            // names the origin.
            changes.Add($"Transferred {((view == StockTransactionView.Source) ? to : from)}");
        }

        if (Source.JobID != Target.JobID)
        {
            var from = $"From: {Source.JobName}";
            var to = $"To: {Target.JobName}";
            changes.Add($"Changed Job: {((view == StockTransactionView.Source) ? to : from)}");
        }

        if (Source.StyleID != Target.StyleID)
        {
            var from = $"From: {Source.StyleCode}";
            var to = $"To: {Target.StyleCode}";
            changes.Add($"Changed Style: {((view == StockTransactionView.Source) ? to : from)}");
        }

        // Reached only when location, job and style all match.
        if (changes.Count == 0) return "bro, nothing changed";

        return String.Join("\n", changes);
    }
}

public class StockTransactions : Mapsui.Utilities.ObservableRangeCollection<StockTransaction>
{
    /// <summary>
    /// Only Transfer transactions produce movements, and every movement saved in one call shares
    /// batchID.
    /// </summary>
    public void ProcessTransactions(Guid batchID)
    {
        foreach (StockTransaction transaction in this)
        {
            if (transaction.Type != StockTransactionType.Transfer) continue;
            // A Transfer with null Allocations makes this foreach throw.
            foreach(StockTransactionAllocation allocation in transaction.Allocations)
            {
                // Zero or negative quantities create no movements.
                if (allocation.Quantity <= 0) continue;
                var outMovement = transaction.Source.Entity.CreateMovement();
                outMovement.Type = StockMovementType.StockTransfer_Out;
                outMovement.Batch.ID = batchID;
                outMovement.Issued = allocation.Quantity;
                // Both halves use the source's average cost, so the value issued equals the value
                // received.
                outMovement.Cost = transaction.Source.AverageCost;
                outMovement.Notes = "Stock Transfer to - " + transaction.Target.LocationCode;
                outMovement.Employee.ID = transaction.EmployeeID;
                outMovement.JobRequisitionItem.ID = allocation.ID;

                var inMovement = transaction.Target.Entity.CreateMovement();
                inMovement.Type = StockMovementType.StockTransfer_In;
                inMovement.Batch.ID = batchID;
                inMovement.Received = allocation.Quantity;
                inMovement.Cost = transaction.Source.AverageCost;
                inMovement.Notes = "Stock Transfer from - " + transaction.Source.LocationCode;
                inMovement.Employee.ID = transaction.EmployeeID;
                inMovement.JobRequisitionItem.ID = allocation.ID;

                // Links the outgoing movement to its incoming counterpart before both are saved.
                outMovement.LinkAsTransferOut(inMovement);

                // Saves each allocation's pair together in its own call, so earlier allocations
                // stay saved if a later save fails.
                Client.Save(new[] { inMovement, outMovement }, "Created On Mobile Device");
            }
        }
    }
}
