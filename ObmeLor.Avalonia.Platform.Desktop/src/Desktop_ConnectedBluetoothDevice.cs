/*
 * Reads and writes GATT characteristics on a connected BLEDevice, finding the characteristic by
 * service UUID and then by characteristic UUID on every call. The string methods encode and decode
 * UTF-8 on top of the byte methods.
 */
using System;
using System.Linq;
using System.Text;
using BluetoothLENet;

namespace ObmeLor.Avalonia.Platform.Desktop;

public class Desktop_ConnectedBluetoothDevice: Desktop_BluetoothDevice, IConnectedBluetoothDevice
{
    public Desktop_ConnectedBluetoothDevice(BLEDevice device) : base(device)
    {
    }

    public async System.Threading.Tasks.Task<bool> WriteBytesAsync(Guid serviceid, Guid characteristicid, byte[] data)
    {
        var characteristic = Device?.Services.FirstOrDefault(x => x.Native.Uuid == serviceid)?.Characteristics
            .FirstOrDefault(x => x.Native.Uuid == characteristicid);
        // A missing service or characteristic, or a disposed Device, gives false without trying a
        // write.
        return characteristic is null ? false : await characteristic.WriteAsync(data);
    }
    
    public async System.Threading.Tasks.Task<bool> WriteStringAsync(Guid serviceid, Guid characteristicid, string data)
    {
        try
        {
            var bytes = Encoding.UTF8.GetBytes(data);
            return await WriteBytesAsync(serviceid, characteristicid, bytes);
        }
        catch (Exception e)
        {
            // Exceptions from encoding or from the write are printed to the console and reported
            // as false.
            Console.WriteLine(e);
            return false;
        }
    }

    public async System.Threading.Tasks.Task<byte[]?> ReadBytesAsync(Guid serviceid, Guid characteristicid)
    {
        var characteristic = Device?.Services.FirstOrDefault(x => x.Native?.Uuid == serviceid)?.Characteristics
            .FirstOrDefault(x => x.Native?.Uuid == characteristicid);
        // When the characteristic is not found, an empty array is returned instead of null, so
        // ReadStringAsync then returns an empty string.
        return characteristic is null ? Array.Empty<byte>() : await characteristic.ReadAsync();
    }

    public async System.Threading.Tasks.Task<string?> ReadStringAsync(Guid serviceid, Guid characteristicid)
    {
        var result = await ReadBytesAsync(serviceid, characteristicid);
        return result is null ? null : Encoding.UTF8.GetString(result);
    }
}
