namespace ObmeLor.DigitalMatter;

/// <summary>
/// One tag with a position: a log reason byte, a time (seconds since 2013-01-01 UTC), latitude and
/// longitude (degrees times 10^7), then the tag.
/// </summary>
public class DMBluetoothTagData : DMField
{
    public byte LogReason { get; private set; }

    public uint TimeStamp { get; private set; }

    public int Latitude { get; private set; }

    public int Longitude { get; private set; }

    public DMBluetoothTag Tag { get; private set; }

    protected override bool DecodeData(BinaryReader reader)
    {
        LogReason = reader.ReadByte();
        TimeStamp = reader.ReadUInt32();
        Latitude = reader.ReadInt32();
        Longitude = reader.ReadInt32();
        Tag = DMBluetoothTag.Read(reader);
        return true;
    }

    public override string ToString() => $"{Tag} ({LogReason}) {Latitude / 10000000.0}, {Longitude / 10000000.0} at {TimeStamp}";
}
