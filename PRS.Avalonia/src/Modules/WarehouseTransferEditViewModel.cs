/*
 * Edits a single warehouse transfer of one stock holding, together with a brush converter for
 * transaction types. The caller must set HoldingShell, SourceLocation, the target location, job
 * and style, then call CreateTransaction. That call builds a Transfer transaction from two copies
 * of the holding plus one allocation row per holding allocation. The user adjusts allocation
 * quantities with the increment commands and can re-pick the target location, job or style through
 * selection dialogs. The tick menu item runs ConfirmMovement, which writes the current choices
 * onto the transaction, hands it to the AddTransaction callback and navigates back.
 */
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Mapsui.Utilities;
using PRS.Avalonia.Components;
using Avalonia.Media;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Avalonia.Converters;
using ObmeLor.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PRS.Avalonia.Modules;

public partial class WarehouseTransferEditViewModel : ModuleViewModel
{            
        
    [ObservableProperty]
    private StockTransaction _transaction;

    /// <summary>
    /// SourceLocation must be assigned before the title is read, because its Description is
    /// dereferenced directly.
    /// </summary>
    public override string Title => $"From: {SourceLocation.Description}";

    [ObservableProperty] 
    private StockHoldingShell _holdingShell;

    [ObservableProperty] 
    private string _jobNumber;
    [ObservableProperty] 
    private string _jobName;
    [ObservableProperty] 
    private Guid _jobID;
    
    [ObservableProperty] 
    private Guid _styleID;
    [ObservableProperty] 
    private string _styleCode;
    [ObservableProperty] 
    private string _styleDescription;

    [ObservableProperty]
    private StockLocationShell _sourceLocation;
    
    [ObservableProperty]
    private StockLocationShell _targetLocation;

    /// <summary>
    /// Read once at construction for binding; the increment commands re-check the permission on
    /// every call.
    /// </summary>
    [ObservableProperty] private bool _canEditAllocatedRequisition;
    
    /// <summary>
    /// Set by the first ConfirmMovement call, so any later taps during the same edit are ignored.
    /// </summary>
    private bool Moving = false;

    /// <summary>
    /// Receives the confirmed transaction. It must be assigned before confirming, because
    /// ConfirmMovement invokes it without a null check.
    /// </summary>
    public Action<StockTransaction> AddTransaction { get; set; }

    public WarehouseTransferEditViewModel()
    {   
        PrimaryMenu.Add(new AvaloniaMenuItem(Images.tick, ConfirmMovement));
        
        CanEditAllocatedRequisition = Security.IsAllowed<CanEditAllocatedJobRequisitions>();
    }

    public void CreateTransaction(ObservableRangeCollection<StockTransaction> Transactions)
    {
        // Two separate copies are made, so target fields can be overwritten without altering the
        // source side.
        Transaction = new StockTransaction(StockTransactionType.Transfer, CopyHolding(HoldingShell), CopyHolding(HoldingShell));
        Transaction.Target.LocationID = TargetLocation.ID;
        Transaction.Target.LocationCode = TargetLocation.Code;
        Transaction.EmployeeID = ViewModelBase.Repositories.Me.ID;
        Transaction.EmployeeName = ViewModelBase.Repositories.Me.Name;
        Transaction.Target.JobID = JobID;
        Transaction.Target.JobName = JobName;
        Transaction.Target.JobNumber = JobNumber;
        
        Transaction.Target.StyleID = StyleID;
        Transaction.Target.StyleCode = StyleCode;
        Transaction.Target.StyleDescription = StyleDescription;
        
        // Add allocations
        
        List<StockTransactionAllocation> allocation = new List<StockTransactionAllocation>();


        // One row per holding allocation. Negative quantities start at 0. A row with an empty ID
        // (unallocated stock) has no practical cap, while an allocated row is capped at its
        // holding quantity. For example, an allocated row holding 5 gives Quantity 5 and Maximum
        // 5, and an unallocated row holding 3 gives Quantity 3 and Maximum double.MaxValue.
        foreach(var source in HoldingShell.Allocations)
        {
            StockTransactionAllocation newAllocation = new StockTransactionAllocation();
            newAllocation.ID = source.ID;
            newAllocation.Description = source.Description;
            newAllocation.Quantity = Math.Max(0, source.Quantity);
            newAllocation.Maximum = source.ID == Guid.Empty ? Double.MaxValue : source.Quantity;
            
            allocation.Add(newAllocation);
        }
        
        Transaction.Allocations = allocation.ToArray();
    }


    private void ConfirmMovement()
    {
        if(Moving) return;
        Moving = true;
        // A transfer moving nothing, or one landing on the same location, job and style as its
        // source, is dropped and the page simply closes.
        if (Transaction.Quantity <= 0 || (Transaction.Source.LocationID == TargetLocation.ID && Transaction.Source.JobID == JobID && Transaction.Source.StyleID == StyleID))
        {
            Navigation.Back();
            return;
        }
        // Target fields are reapplied because the change commands may have altered location, job
        // or style after CreateTransaction ran.
        Transaction.Target.LocationID = TargetLocation.ID;
        Transaction.StyleID = StyleID;
        Transaction.Target.StyleID = StyleID;
        Transaction.Target.StyleDescription = StyleDescription;
        Transaction.Target.StyleCode = StyleCode;
        Transaction.JobID = JobID;
        Transaction.Target.JobID = JobID;
        Transaction.Target.JobName = JobName;
        Transaction.Target.JobNumber = JobNumber;
        AddTransaction(Transaction);
        Navigation.Back();
    }
    /// <summary>
    /// Builds a fresh holding from the model's CreateItem and copies product, location, style, job,
    /// cost and dimension fields. Quantity and allocations are not copied; CreateTransaction builds
    /// the allocations separately.
    /// </summary>
    public StockHoldingShell CopyHolding(StockHoldingShell shell)
    {
        var item = new StockHoldingModel(DataAccess, () => new Filter<StockHolding>()).CreateItem();
        item.AverageCost = shell.AverageCost;
        item.ProductCode = shell.ProductCode;
        item.ProductID = shell.ProductID;
        item.ProductName = shell.ProductName;
        item.LocationID = shell.LocationID;
        item.LocationCode = shell.LocationCode;
        item.LocationDescription = shell.LocationDescription;
        item.StyleID = shell.StyleID;
        item.StyleCode = shell.StyleCode;
        item.StyleDescription = shell.StyleDescription;
        item.JobID = shell.JobID;
        item.JobNumber = shell.JobNumber;
        item.JobName = shell.JobName;
        item.DimensionsUnitID = shell.DimensionsUnitID;
        item.DimensionsHeight = shell.DimensionsHeight;
        item.DimensionsWidth = shell.DimensionsWidth;
        item.DimensionsLength = shell.DimensionsLength;
        item.DimensionsQuantity = shell.DimensionsQuantity;
        item.DimensionsWeight = shell.DimensionsWeight;
        item.DimensionsValue = shell.DimensionsValue;
        item.DimensionsUnitSize = shell.DimensionsUnitSize;
        return item;
    }

    /// <summary>
    /// Lowers a row by one with a floor of 0, so 0.5 becomes 0. For allocated rows the call
    /// silently does nothing unless the user has the allocated-requisition permission.
    /// </summary>
    [RelayCommand]
    private void IncrementDown(StockTransactionAllocation allocation)
    {
        if (allocation.ID != Guid.Empty)
        {
            if (!Security.IsAllowed<CanEditAllocatedJobRequisitions>()) return;
            allocation.Quantity = Math.Max(0, allocation.Quantity - 1);
            return;
        }
        allocation.Quantity = Math.Max(0, allocation.Quantity - 1);
    }
    /// <summary>
    /// Raises a row by one, capped at Maximum: 4 with Maximum 5 becomes 5 and then stays at 5.
    /// Allocated rows need the same permission as IncrementDown.
    /// </summary>
    [RelayCommand]
    private void IncrementUp(StockTransactionAllocation allocation)
    {
        if (allocation.ID != Guid.Empty)
        {
            if (!Security.IsAllowed<CanEditAllocatedJobRequisitions>()) return;
            // Allocated quantities are capped by Maximum when raised.
            allocation.Quantity = Math.Min((allocation.Quantity + 1), allocation.Maximum);
            return;
        }
        allocation.Quantity = Math.Min((allocation.Quantity + 1), allocation.Maximum);
    }

    /// <summary>
    /// A cancelled selection returns null and leaves the current target untouched.
    /// </summary>
    [RelayCommand]
    private async Task ChangeLocation()
    {
        var location = await SelectionViewModel.SelectLocation();
        if (location == null) return;
        TargetLocation = location;
    }
    
    /// <summary>
    /// ID, code and description are replaced together so the three style fields stay consistent; a
    /// cancelled selection changes none of them.
    /// </summary>
    [RelayCommand]
    private async Task ChangeStyle()
    {
        var folder = await SelectionViewModel.SelectStyle(null);
        if(folder == null) return;
        
        StyleID = folder.ID;
        StyleCode = folder.Code;
        StyleDescription = folder.Description;
    }
    
    /// <summary>
    /// Job ID, name and number change as a set, or not at all on cancel.
    /// </summary>
    [RelayCommand]
    private async Task ChangeJob()
    {
        var job = await SelectionViewModel.SelectJob(null);
        if(job == null) return;
            
        JobID = job.ID;
        JobName = job.Name;
        JobNumber = job.JobNumber;
    }

}


/// <summary>
/// Only Issue transactions get the Issue brush; every other type, including Transfer, gets Receive.
/// </summary>
public class TransactionBackgroundConverter : AbstractConverter<StockTransactionType, IBrush>
{
    
    public IBrush Issue { get; set; }
    public IBrush Receive { get; set; }
    
    protected override IBrush Convert(StockTransactionType value, object parameter = null)
    {
        if (value is StockTransactionType.Issue)
            return Issue;
        else
            return Receive;
    }

}
