// Stand-in for BluetoothLENet's adapter (a Bluetooth LE radio, a device): no radio here. A scan
// finds the devices in BLE.InRange, which starts empty, so by default it answers as an adapter that
// finds no devices. When the environment variable BLE_DEVICES names a JSON file (such as
// devices.example.json beside this file), BLE.InRange starts with the devices it lists: an array of
// { "address", "name", "manufacturerData": [bytes], "services": [{ "uuid", "characteristics":
// [{ "uuid", "value": text }] }] }. A test can add more. Each value written to a characteristic is
// printed on standard output as "BLE write <address> <characteristic>: <text>".
using System.Collections.ObjectModel;
using System.Text;
using System.Text.Json;

namespace BluetoothLENet;

public enum ConnectDeviceResult
{
    Success,
    Failed
}

public class BLE
{
    /// <summary>
    /// The devices that a scan can see: those of the BLE_DEVICES file, if any, and those a test
    /// adds. While scanning, an adapter sees devices come into and go out of range.
    /// </summary>
    public static ObservableCollection<BLEDevice> InRange { get; } = new(Load(Environment.GetEnvironmentVariable("BLE_DEVICES")));

    private record FileCharacteristic(Guid Uuid, string? Value);
    private record FileService(Guid Uuid, FileCharacteristic[] Characteristics);
    private record FileDevice(string Address, string Name, List<byte> ManufacturerData, FileService[] Services);

    private static IEnumerable<BLEDevice> Load(string? file) => string.IsNullOrEmpty(file)
        ? []
        : JsonSerializer.Deserialize<FileDevice[]>(File.ReadAllText(file), JsonSerializerOptions.Web)!
            .Select(d => new BLEDevice(d.Address, d.Name, d.ManufacturerData.ToArray(), d.Services
                .Select(s => new BLEService(s.Uuid, s.Characteristics
                    .Select(c => new BLECharacteristic(c.Uuid, c.Value is null ? null : Encoding.UTF8.GetBytes(c.Value)))
                    .ToArray()))
                .ToArray()));

    private Guid? _serviceId;

    public BLE()
    {
        InRange.CollectionChanged += (_, _) =>
        {
            if (_serviceId is Guid serviceId)
                Scan(serviceId);
        };
    }

    public event EventHandler? Changed;

    public List<BLEDevice> Devices { get; } = new();

    public Task<bool> StartScanningAsync(Guid serviceId)
    {
        _serviceId = serviceId;
        Scan(serviceId);
        return Task.FromResult(true);
    }

    /// <summary>
    /// Finds the devices in range that advertise manufacturer data and offer the service.
    /// </summary>
    private void Scan(Guid serviceId)
    {
        var found = InRange.Where(x => x.ManufacturerData.Length > 0 && x.AvailableServices.Contains(serviceId)).ToArray();
        foreach (var device in found)
            device.LastSeen = DateTime.UtcNow;
        Devices.Clear();
        Devices.AddRange(found);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public Task<ConnectDeviceResult> Connect(BLEDevice device)
        => Task.FromResult(InRange.Contains(device) ? ConnectDeviceResult.Success : ConnectDeviceResult.Failed);

    public void Disconnect(BLEDevice device)
    {
    }
}

/// <summary>
/// What the platform reports for a device, service or characteristic.
/// </summary>
public record BLENative(string Name, Guid Uuid);

public class BLEDevice : IDisposable
{
    public BLEDevice(string macAddress, string name, byte[] manufacturerData, params BLEService[] services)
    {
        MacAddress = macAddress;
        Native = new BLENative(name, Guid.Empty);
        ManufacturerData = manufacturerData;
        Services = services;
        foreach (var characteristic in services.SelectMany(x => x.Characteristics))
            characteristic.Device = this;
    }

    public string MacAddress { get; }
    public BLENative Native { get; }
    public byte[] ManufacturerData { get; set; }
    public DateTime LastSeen { get; set; }
    public BLEService[] Services { get; }
    public Guid[] AvailableServices => Services.Select(x => x.Native.Uuid).ToArray();

    public void Dispose()
    {
    }
}

public class BLEService
{
    public BLEService(Guid uuid, params BLECharacteristic[] characteristics)
    {
        Native = new BLENative("", uuid);
        Characteristics = characteristics;
    }

    public BLENative Native { get; }
    public BLECharacteristic[] Characteristics { get; }
}

/// <summary>
/// Holds the last value written to it, which a read gives back; a write is printed on standard output.
/// </summary>
public class BLECharacteristic
{
    public BLECharacteristic(Guid uuid, byte[]? value = null)
    {
        Native = new BLENative("", uuid);
        Value = value ?? [];
    }

    public BLENative Native { get; }
    public byte[] Value { get; set; }
    internal BLEDevice? Device { get; set; }

    public Task<bool> WriteAsync(byte[] data)
    {
        Value = data;
        Console.WriteLine($"BLE write {Device?.MacAddress} {Native.Uuid}: {Encoding.UTF8.GetString(data)}");
        return Task.FromResult(true);
    }

    public Task<byte[]> ReadAsync() => Task.FromResult(Value);
}
