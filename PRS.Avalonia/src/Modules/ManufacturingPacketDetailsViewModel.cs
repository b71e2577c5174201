/*
 * View model for one manufacturing packet's details screen. Setting Shell updates the title and
 * supplies the IDs that the four data models read through their filter and cache-name lambdas, so
 * each refresh queries the packet that is current at that moment. OnRefresh reloads all four
 * models in parallel and then builds the ETA line from the first order item.
 */
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selnoto.Classes;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Components;
using ObmeLor.Core;

namespace PRS.Avalonia.Modules;

internal partial class ManufacturingPacketDetailsViewModel : ModuleViewModel
{
    public override string Title => "Packet Details";
    
    [ObservableProperty] private ManufacturingPacketShell _shell;
    /// <summary>
    /// The title changes only for a non-null shell, so clearing Shell leaves the previous serial in
    /// the title.
    /// </summary>
    partial void OnShellChanged(ManufacturingPacketShell value)
    {
        if (value is not null)
            UpdateTitle(value.Serial);
    }
    [ObservableProperty] private int _selectedTab;
    [ObservableProperty] private AuditTrailModel _auditTrail;
    [ObservableProperty] private ManufacturingPacketStageModel _stages;
    [ObservableProperty] private SetoutDocumentModel _documents;
    [ObservableProperty] private PurchaseOrderItemModel _orderItems;
    [ObservableProperty] private AvaloniaDataGridColumns _stagesColumns;
    
    [ObservableProperty] private string _etaText = "";

    public ManufacturingPacketDetailsViewModel()
    {
        // When Shell is null the filters fall back to CoreUtils.FullGuid and the cache file names
        // fall back to Guid.Empty, so filter and cache name use different fallback IDs.
        Documents = new SetoutDocumentModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<SetoutDocument>.Where(x => x.Entity.ID), Shell?.SetoutID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<SetoutDocumentShell>(Shell?.SetoutID ?? Guid.Empty));
        AuditTrail = new AuditTrailModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<AuditTrail>.Where(x => x.EntityID), Shell?.ID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<AuditTrailShell>(Shell?.ID ?? Guid.Empty));
        // Unlike the other models, the Stages filter falls back to Guid.Empty rather than
        // CoreUtils.FullGuid.
        Stages = new ManufacturingPacketStageModel(DataAccess,
            () => FilterBuilder.IsEqualTo(Filter<ManufacturingPacketStage>.Where(x => x.Parent.ID), Shell?.ID ?? Guid.Empty),
            () => this.DefaultCacheFileName<ManufacturingPacketStageShell>(Shell?.ID ?? Guid.Empty));
        
        // This filters PurchaseOrderItem by its own ID and compares it with Shell.OrderID, not
        // with a parent or order reference.
        OrderItems = new PurchaseOrderItemModel(DataAccess, 
            () => FilterBuilder.IsEqualTo(Filter<PurchaseOrderItem>.Where(x => x.ID), Shell?.OrderID ?? CoreUtils.FullGuid),
            () => this.DefaultCacheFileName<PurchaseOrderItemShell>(Shell?.OrderID ?? Guid.Empty));
        // Columns are added between BeginUpdate and EndUpdate. The two date columns set no
        // Caption.
        StagesColumns = new AvaloniaDataGridColumns()
            .BeginUpdate()
            .Add(new AvaloniaDataGridTextColumn<ManufacturingPacketStageShell>()
            {
                Column = x => x.ManufacturingSectionLinkName,
                Width = GridLength.Star,
                Caption = "Section Name"
            })
            .Add(new AvaloniaDataGridDateColumn<ManufacturingPacketStageShell>()
            {
                Column = x => x.Started,
                Width = GridLength.Auto
            })
            .Add(new AvaloniaDataGridDateColumn<ManufacturingPacketStageShell>()
            {
                Column = x => x.Completed,
                Width = GridLength.Auto
            })
            .Add(new AvaloniaDataGridDoubleColumn<ManufacturingPacketStageShell>()
            {
                Column = x => x.PercentageComplete,
                Width = GridLength.Auto,
                Caption = "%"
            })
            .EndUpdate();
    }

    protected override async Task<TimeSpan> OnRefresh()
    {
        // All four refreshes run at once, and the ETA step waits for every one of them. If any
        // refresh throws, WhenAll faults and EtaText is left unchanged.
        await Task.WhenAll(
            Documents.RefreshAsync(true),
            AuditTrail.RefreshAsync(true),
            Stages.RefreshAsync(true),
            OrderItems.RefreshAsync(true));

        var first = OrderItems.FirstOrDefault();
        // DateTime.MinValue counts as an unset date. A received date takes priority, then the
        // estimated warehouse arrival, then the "unknown ETA" text. With no order items the text
        // is empty.
        EtaText = first is null
            ? ""
            : first.ReceivedDate != DateTime.MinValue
                ? $"Item received from {first.SupplierName} on {first.ReceivedDate:dd MMM yy}"
                : first.EstimatedWarehouseArrival != DateTime.MinValue
                    ? $"Item on order from {first.SupplierName} (ETA: {first.EstimatedWarehouseArrival:dd MMM yy})"
                    : $"Item on order from {first.SupplierName} (unknown ETA)";
        
        return TimeSpan.Zero;
    }
}
