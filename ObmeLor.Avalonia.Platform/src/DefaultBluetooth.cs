/*
 * Stands in for Bluetooth where none is supported: it reports itself unavailable, scanning never
 * starts, connecting yields null and disconnecting reports success. The device list starts empty.
 */
using System;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public class DefaultBluetooth : IBluetooth
{
    public Logger? Logger { get; set; }
    public async Task<Boolean> IsAvailable()
    {
        return await Task.FromResult(false);
    }
    public CoreObservableCollection<IBluetoothDevice> Devices { get; } = [];

    public async Task<bool> StartScanningAsync(Guid configServiceid)
    {
        return await Task.FromResult(false);
    }

    public async Task<bool> StopScanningAsync()
    {
        return await Task.FromResult(false);
    }

    public async Task<IConnectedBluetoothDevice?> Connect(IBluetoothDevice device)
    {
        return await Task.FromResult<IConnectedBluetoothDevice?>(null);
    }
    
    public async Task<bool> Disconnect(IConnectedBluetoothDevice device)
    {
        // Reports success because there is no connection to tear down.
        return await Task.FromResult(true);
    }
    public event EventHandler? Changed;
}
