namespace ObmeLor.DigitalMatter;

/// <summary>
/// A Bluetooth tag as a field carries it: its type byte, a length byte, then that many bytes, which
/// start with its six-byte address; a tag type with more to read has its own class.
/// </summary>
public class DMBluetoothTag
{
    public const byte Guppy = 1, SensorNode = 2;

    private byte[] Address = [];

    /// <summary>
    /// The address as AA:BB:CC:DD:EE:FF, in the order it arrives.
    /// </summary>
    public string ID() => BitConverter.ToString(Address).Replace('-', ':');

    protected virtual void Decode(BinaryReader reader)
    {
        Address = reader.ReadBytes(6);
    }

    internal static DMBluetoothTag Read(BinaryReader reader)
    {
        var type = reader.ReadByte();
        var data = reader.ReadBytes(reader.ReadByte());
        DMBluetoothTag tag = type switch
        {
            Guppy => new DMGuppyBluetoothTag(),
            SensorNode => new DMSensorNodeBluetoothTag(),
            _ => new DMBluetoothTag()
        };
        using (var tagReader = new BinaryReader(new MemoryStream(data)))
            tag.Decode(tagReader);
        return tag;
    }

    public override string ToString() => ID();
}
