/*
 * Wraps a BLEDevice. LastSeen and ManufacturerData are copied once at construction, while ID, Name
 * and services are read live and fall back to empty or placeholder values after Dispose clears
 * Device.
 */
using System;
using BluetoothLENet;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_BluetoothDevice: IBluetoothDevice
{
    public BLEDevice? Device { get; private set; }

    public Desktop_BluetoothDevice(BLEDevice device)
    {
        Device = device;
        LastSeen = device.LastSeen;
        ManufacturerData = device.ManufacturerData;
    }

    public String ID => Device?.MacAddress ?? String.Empty;
    public String Name => Device?.Native?.Name ?? "Unknown Device";
    public Guid[] AvailableServices => Device?.AvailableServices ?? Array.Empty<Guid>();
    public DateTime LastSeen { get; set; }
    public byte[] ManufacturerData { get; set; }

    public void Dispose()
    {
        Device?.Dispose();
        Device = null;
    }
}
