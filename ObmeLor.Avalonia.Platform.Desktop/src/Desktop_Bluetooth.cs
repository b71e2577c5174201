/*
 * Wraps a BLE adapter as the app's Bluetooth service and mirrors the adapter's discovered devices
 * into the observable Devices collection as Desktop_BluetoothDevice wrappers. The constructor has
 * to run ResetAdapter because the scanning and connection methods use _adapter with the
 * null-forgiving operator. Every change to Devices is raised again as Changed, so adapter updates
 * reach listeners through that one event. Connect returns a Desktop_ConnectedBluetoothDevice that
 * shares the same underlying BLEDevice.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using global::Avalonia.Platform;
using ObmeLor.Core;
using BluetoothLENet;

namespace ObmeLor.Avalonia.Platform.Desktop;

public partial class Desktop_Bluetooth: IBluetooth
{

    private BLE? _adapter;
    private bool _scanning;
    private Guid _scanningServiceId;

    public Logger? Logger { get; set; } = null;
    
    public event EventHandler? Changed;
    
    public CoreObservableCollection<IBluetoothDevice> Devices { get; } = new();
    
    public Action<IBluetoothDevice>? DeviceFound { get; set; } = null;

    public Desktop_Bluetooth()
    {
        Devices.CollectionChanged += (_, _) => Changed?.Invoke(this, EventArgs.Empty);
        ResetAdapter();
    }
    
    private void ResetAdapter()
    {
        _adapter = new BLE();
        _adapter.Changed += (_, _) =>
        {
            try
            {
                // Both lists are reduced to (address, manufacturer data) pairs, and the byte
                // arrays inside the tuples compare by reference, so a device whose data array was
                // replaced counts as changed. Except works as a set difference and is applied in
                // both directions. One new address on the adapter, or one address gone from it,
                // makes the lists differ, and the whole collection is then rebuilt with a single
                // ReplaceRange.
                var original = _adapter.Devices.Select(db => (db.MacAddress, db.ManufacturerData )).ToArray();
                var existing = Devices.OfType<Desktop_BluetoothDevice>().Select(dc => (dc.ID, dc.ManufacturerData)).ToArray();

                if (original.Except(existing).Any() || existing.Except(original).Any())
                {
                    var replace = _adapter.Devices.ToArray().Select(dd => new Desktop_BluetoothDevice(dd)).ToArray();
                    Devices.ReplaceRange(replace);
                }
            }
            catch (Exception e)
            {
                // Errors during the rebuild are logged here and not thrown back into the adapter's
                // event.
                Logger?.Send(Core.LogType.Error, "", e.Message + "\n" + e.StackTrace);
            }
        };
    }
    
    public async Task<bool> IsAvailable()
    {
        return await Task.FromResult(true);
    }
    
    public async Task<bool> StartScanningAsync(Guid configServiceId)
    {
        // A repeat call for the service already being scanned returns true without restarting the
        // scan.
        if (_scanning && _scanningServiceId == configServiceId)
            return true;
        if (!await IsAvailable())
            return false;
        var result = await _adapter!.StartScanningAsync(configServiceId);
        // The flag and service id are stored even when the start fails. The flag is then false, so
        // a later call with the same id tries again.
        _scanning = result;
        _scanningServiceId = configServiceId;
        return result;
    }

    public Task<bool> StopScanningAsync()
    {
        return Task.FromResult(true);
    }

    public async Task<IConnectedBluetoothDevice?> Connect(IBluetoothDevice device)
    {
        if (await IsAvailable() && device is Desktop_BluetoothDevice nd)
        {
           if (await _adapter!.Connect(nd.Device!) == ConnectDeviceResult.Success)
           {
               return new Desktop_ConnectedBluetoothDevice(nd.Device!);
           }
        }

        return null;
    }

    public async Task<bool> Disconnect(IConnectedBluetoothDevice? device)
    {
        if (await IsAvailable())
        {
            // Desktop_ConnectedBluetoothDevice derives from Desktop_BluetoothDevice, so devices
            // returned by Connect match here. Any other type is skipped, and true is still
            // returned.
            if (device is Desktop_BluetoothDevice d && d.Device is not null)
            {
                _adapter?.Disconnect(d.Device);
                await Task.Delay(1000);
            }
        }

        return true;
    }

    public void Dispose()
    {
        foreach (var device in Devices)
        {
            device.Dispose();
        }

        Devices.Clear();
    }
}
