using ObmeLor.Core;

namespace ObmeLor.Avalonia.Platform;

public interface IBluetooth : ILoggable
{
    /// <summary>
    /// Redeclared with new; one public Logger property on an implementation satisfies both this and
    /// ILoggable.Logger.
    /// </summary>
    new Logger? Logger { get; set; }

    /// <summary>
    /// Returns true if the Bluetooth Adapter is available to the program - ie, it is enabled and working etc.
    /// </summary>
    Task<bool> IsAvailable();

    /// <summary>
    /// Starts scanning for BLE Devices. Only Devices with ManufacturerData will be discovered.
    /// </summary>
    /// <param name="configServiceId">The service UUID to look for device configuration on.</param>
    /// <returns>True if the scan was successfully started.</returns>
    Task<bool> StartScanningAsync( Guid configServiceId );
    
    /// <summary>
    /// Stops the Bluetooth Scan operation.
    /// </summary>
    /// <returns>True if the scan was successfully stopped.</returns>
    Task<bool> StopScanningAsync();
    
    /// <summary>
    /// Connect to the given Device.
    /// </summary>
    Task<IConnectedBluetoothDevice?> Connect( IBluetoothDevice deviceid );
    
    /// <summary>
    /// Disconnect from the device
    /// </summary>
    Task<bool> Disconnect( IConnectedBluetoothDevice device );

    /// <summary>
    /// Fires when the Bluetooth Adapter becomes available or unavailable. 
    /// </summary>
    event EventHandler Changed;
    
    /// <summary>
    /// Collection of device being scanned for
    /// </summary>
    CoreObservableCollection<IBluetoothDevice> Devices { get; }

}

/// <summary>
/// ID and Name are read-only, while LastSeen and ManufacturerData are settable, so they can change
/// after the device is first discovered.
/// </summary>
public interface IBluetoothDevice : IDisposable
{
    /// <summary>
    /// The unique ID of the device.
    /// </summary>
    public string ID { get; }

    /// <summary>
    /// The user-visible name of the device
    /// </summary>
    public string Name { get; }
    
    /// <summary>
    /// A list of the service ID's available to the device.
    /// </summary>
    public Guid[] AvailableServices { get; }
    
    /// <summary>
    /// Timestamp of when the device was last discovered by a scan.
    /// </summary>
    public DateTime LastSeen { get; set; }
    
    /// <summary>
    /// ManufacturerData obtained from the scan result.
    /// </summary>
    public byte[] ManufacturerData { get; set; }
}

/// <summary>
/// A device returned by IBluetooth.Connect; pass it back to Disconnect when finished with it.
/// </summary>
public interface IConnectedBluetoothDevice : IBluetoothDevice
{
    /// <summary>
    /// Each call addresses one characteristic within one service, both identified by UUID; a false
    /// result means the write did not succeed.
    /// </summary>
    Task<bool> WriteBytesAsync(Guid serviceid, Guid characteristicid, byte[] data);
    Task<bool> WriteStringAsync(Guid serviceid, Guid characteristicid, string data);
    Task<byte[]> ReadBytesAsync(Guid serviceid, Guid characteristicid);
    Task<string> ReadStringAsync( Guid serviceid, Guid characteristicid );
}
