/*
 * Turns a set of detected barcodes into a navigation to the matching record. DetectionFinished
 * first offers the codes to the optional ItemScanned callback. If that callback does not consume
 * them and Mode has flags set, the lookups in Modes whose flag is in Mode run against each
 * barcode, and their non-null results are collected. One match continues at once, several open a
 * choice dialog, and none gives a double vibration. Activation turns the camera on, deactivation
 * turns it off, and Processing keeps detections from overlapping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Selnoto.Classes;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObmeLor.Avalonia;
using ObmeLor.Avalonia.Dialogs;
using ObmeLor.Avalonia.Platform.Barcodes;
using ObmeLor.Core;
using Microsoft.Maui.Devices;
using PRS.Avalonia.Modules;

namespace PRS.Avalonia.Components;

public partial class ScannerViewModel : ModuleViewModel
{
    public override string Title => "Scanner";
    
    [ObservableProperty]
    private bool _cameraEnabled;

    [ObservableProperty]
    private bool _processing;

    /// <summary>
    /// A callback that returns true consumes the scan. The camera is then switched off and the mode
    /// lookups are skipped.
    /// </summary>
    [ObservableProperty]
    private Func<IReadOnlySet<BarcodeResult>, Task<bool>>? _itemScanned;

    /// <summary>
    /// Mode is tested with HasFlag, so several modes can be combined. With None, no lookups run.
    /// </summary>
    [ObservableProperty]
    private ScannerMode _mode;
    
    /// <summary>
    /// This is hidden while the choice dialog is open and shown again after it closes.
    /// </summary>
    [ObservableProperty]
    private bool _scannerVisible = true;

    /// <summary>
    /// Each entry pairs a mode flag with its lookup. A lookup returns null when the barcode does
    /// not resolve to a record of its kind.
    /// </summary>
    private readonly (ScannerMode Mode,Func<BarcodeResult, Task<IScanResult?>> Function)[] Modes;

    public ScannerViewModel()
    {
        // Entry order sets the order of results for each barcode, because Task.WhenAll keeps input
        // order. That in turn sets the order of names in the choice dialog.
        Modes = [
            (ScannerMode.Setout, ScanSetout),
            (ScannerMode.ManufacturingPacket, ScanManufacturingPacket),
            (ScannerMode.Product, ScanProduct),
            (ScannerMode.Equipment, ScanEquipment),
            (ScannerMode.Delivery, ScanDelivery),
            (ScannerMode.Location, ScanLocation)
        ];
    }

    protected override Task OnActivated()
    {
        CameraEnabled = true;
        return base.OnActivated();
    }

    protected override Task OnDeactivated()
    {
        CameraEnabled = false;
        return base.OnDeactivated();
    }

    /// <summary>
    /// Lets T be inferred from the shell, so each continuation receives its own shell type.
    /// </summary>
    private ScanResult<T> Result<T>(string name, T obj, Func<T, Task> continuation)
    {
        return new ScanResult<T>(name, obj, continuation);
    }
    
    [RelayCommand]
    private async Task DetectionFinished(IReadOnlySet<BarcodeResult> result)
    {
        if (result.Count > 0)
        {
            // Detections that arrive while an earlier batch is still being handled, or while the
            // camera is off, are dropped rather than queued.
            if (Processing || !CameraEnabled)
                return;

            Processing = true;
            try
            {
            bool scanned = false;
            
            if (ItemScanned != null)
            {
                if (await ItemScanned(result))
                {
                    scanned = true;
                    CameraEnabled = false;
                }
            }

            // Mode lookups only run if the callback did not consume the scan.
            if (!scanned && Mode != ScannerMode.None)
            {
                var results = new List<IScanResult>();
            
                // For example, Mode set to Product and Delivery selects those two entries, so each
                // barcode is looked up twice.
                var modes = Modes.Where(x => Mode.HasFlag(x.Mode)).ToArray();
            
                foreach (var barcode in result.ToArray())
                {
                    // Lookups for one barcode run concurrently, while barcodes are handled one
                    // after another.
                    IScanResult[] mode = await Task.WhenAll(modes.ToArray(x => x.Function(barcode)));
                    results.AddRange(mode.NotNull());
                }
            
                // A single match continues straight away without asking.
                if (results.Count == 1)
                {
                    Vibration.Vibrate();
                    await results[0].Continue();
                }
                else if (results.Count > 1)
                {
                    Vibration.Vibrate();
                    ScannerVisible = false;
                    // The user picks by name. The first result with that name is used, so
                    // duplicate names resolve to the earliest one. A null choice does nothing.
                    var choice = await OptionDialog.Execute("Choose Item:", results.ToArray(x => x.Name));
                    ScannerVisible = true;
                    var selection = choice is not null
                        ? results.FirstOrDefault(x => x.Name == choice)
                        : null;
                    if (selection != null)
                    {
                        await selection.Continue();
                    }
                }
                else
                {
                    // On no match, two vibrations 200 ms apart and a one-second pause follow.
                    // Processing stays set for that time, so further detections are ignored.
                    Vibration.Vibrate();
                    await Task.Delay(200);
                    Vibration.Vibrate();
                    await Task.Delay(1000);
                }
            }
            
            }
            finally
            {
                // Processing is cleared even when a lookup, dialog or continuation throws.
                Processing = false;
            }

        }
    }

    /// <summary>
    /// A GUID barcode is matched against the delivery item's ID, and any other text against its
    /// Barcode field. The item's setout is then loaded. An item with an empty SetoutID yields no
    /// result.
    /// </summary>
    private async Task<IScanResult?> ScanSetout(BarcodeResult barcode)
    {
        var filter = Guid.TryParse(barcode.RawValue, out var setoutID)
            ? FilterBuilder.IsEqualTo(Filter<DeliveryItem>.Where(x => x.ID), setoutID)
            : FilterBuilder.IsEqualTo(Filter<DeliveryItem>.Where(x => x.Barcode), barcode.RawValue);
        
        var items = new DeliveryItemModel(DataAccess, () => filter, () => DefaultCacheFileName<DeliveryItemShell>());
        await items.RefreshAsync(false);
        
        var item = items.FirstOrDefault();
        if (item is null || item.SetoutID == Guid.Empty)
            return null;

        var setouts = new SetoutModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<Setout>.Where(x => x.ID), item.SetoutID), () => DefaultCacheFileName<SetoutShell>(item.SetoutID));
        await setouts.RefreshAsync(false);

        var setout = setouts.FirstOrDefault();
        if (setout is null)
            return null;

        return Result($"Design {setout.Number}", setout, OpenSetout);
    }
    
    private Task OpenSetout(SetoutShell shell)
    {
        Navigation.Navigate<ManufacturingDesignDetailsViewModel>(model => model.Shell = shell);
        return Task.CompletedTask;
    }

    private async Task<IScanResult?> ScanManufacturingPacket(BarcodeResult barcode)
    {
        if (!Mode.HasFlag(ScannerMode.ManufacturingPacket))
            return null;

        if (!Guid.TryParse(barcode.RawValue, out var packetId))
            return null;
        
        // Only packets whose Approved value is not null match the filter.
        var model = new ManufacturingPacketModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<ManufacturingPacket>.Where(x => x.ID), packetId).And(x => x.Approved).IsNotEqualTo(null), () => DefaultCacheFileName<ManufacturingPacketShell>());
        await model.RefreshAsync(false);
        
        var shell =  model.FirstOrDefault();
        if (shell != null)
        {
            return Result($"Manufacturing packet {shell.SetoutNumber}", shell, OpenManufacturingPacket);
        }

        return null;
    }
    
    private Task OpenManufacturingPacket(ManufacturingPacketShell shell)
    {
        Navigation.Navigate<ManufacturingPacketDetailsViewModel>(model => model.Shell = shell);
        return Task.CompletedTask;
    }

    private async Task<IScanResult?> ScanProduct(BarcodeResult barcode)
    {
        // Barcodes that do not parse as a GUID cannot be products.
        if (!Guid.TryParse(barcode.RawValue, out var productId))
            return null;

        var model = new ProductModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<Product>.Where(x => x.ID), productId), () => DefaultCacheFileName<ProductShell>(productId));
        await model.RefreshAsync(false);
        
        var shell = model.FirstOrDefault();
        if (shell != null)
        {
            return Result($"Product {shell.Name} {shell.GroupDescription}", shell, OpenProduct);
        }

        return null;
    }

    private async Task<IScanResult?> ScanDelivery(BarcodeResult barcode)
    {
        if (!Guid.TryParse(barcode.RawValue, out var deliveryId))
            return null;
        
        var model = new DeliveryModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<Delivery>.Where(x => x.ID), deliveryId), () => DefaultCacheFileName<DeliveryShell>(deliveryId));
        await model.RefreshAsync(false);
        
        var shell = model.FirstOrDefault();
        if (shell != null)
        {
            return Result($"Delivery {shell.Number} {shell.TypeDescription}", shell, OpenDelivery);
        }

        return null;
    }

    private async Task<IScanResult?> ScanLocation(BarcodeResult barcode)
    {
        if (!Guid.TryParse(barcode.RawValue, out var locationId))
            return null;

        var model = new StockLocationModel(DataAccess, () => FilterBuilder.IsEqualTo(Filter<StockLocation>.Where(x => x.ID), locationId), () => DefaultCacheFileName<StockLocationShell>(locationId));
        await model.RefreshAsync(false);
        
        var shell = model.FirstOrDefault();
        if (shell != null)
        {
            return Result($"Location {shell.WarehouseID} {shell.Description}", shell, OpenLocation);
        }
        
        return null;
    }

    private Task OpenLocation(StockLocationShell shell)
    {
        Navigation.Navigate<StockLocationDetailsViewModel>(model => model.Location = shell);
        return Task.CompletedTask;
    } 
    
    private Task OpenDelivery(DeliveryShell shell)
    {
        Navigation.Navigate<DeliveryViewModel>(model=>model.Delivery = shell);
        return Task.CompletedTask;
    }

    private async Task<IScanResult?> ScanEquipment(BarcodeResult barcode)
    {
        // As with setouts, a GUID is matched against the ID and any other text against the
        // equipment Code.
        var filter = Guid.TryParse(barcode.RawValue, out var equipmentID)   
            ? FilterBuilder.IsEqualTo(Filter<Equipment>.Where(x => x.ID), equipmentID)
            : FilterBuilder.IsEqualTo(Filter<Equipment>.Where(x => x.Code), barcode.RawValue);
        
        var model = new EquipmentModel(DataAccess, () => filter, () => DefaultCacheFileName<EquipmentShell>());
        await model.RefreshAsync(false);

        var shell = model.FirstOrDefault();
        if (shell == null)
            return null;

        return Result($"Equipment {shell.Code}", shell, OpenEquipment);
    }

    private Task OpenEquipment(EquipmentShell shell)
    {
        Navigation.Navigate<EquipmentDetailsViewModel>(model => model.Shell = shell);
        return Task.CompletedTask;
    }

    private Task OpenProduct(ProductShell shell)
    {
        Console.WriteLine($"OpenProduct run: {shell.Name}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives results of different shell types a common shape, so they can share one list. Name is
    /// the label shown in the choice dialog.
    /// </summary>
    private interface IScanResult
    {
        string Name { get; }
        Task Continue();
    }

    /// <summary>
    /// Keeps the found shell together with its continuation. Continue hands the stored shell to it.
    /// </summary>
    private class ScanResult<T>(string name, T obj, Func<T, Task> continuation) : IScanResult
    {
        public string Name { get; set; } = name;
        public T Object { get; set; } = obj;
        public Func<T, Task> Continuation { get; set; } = continuation;

        public async Task Continue()
        {
            await Continuation(Object);
        }
    }
}
