namespace ObmeLor.DigitalMatter;

/// <summary>
/// GPS fix: time, latitude and longitude (degrees times 10^7), altitude, speed, speed accuracy,
/// heading, PDOP and position accuracy (skipped here), then one byte of status flags, where bit n
/// is GPSStatus n.
/// </summary>
public class DMGPSField : DMField
{
    public uint TimeStamp { get; private set; }

    public int Latitude { get; private set; }

    public int Longitude { get; private set; }

    private byte Status;

    public GPSStatus[] StatusFlags() => Enum.GetValues<GPSStatus>().Where(x => (Status & (1 << (int)x)) != 0).ToArray();

    protected override bool DecodeData(BinaryReader reader)
    {
        TimeStamp = reader.ReadUInt32();
        Latitude = reader.ReadInt32();
        Longitude = reader.ReadInt32();
        reader.ReadBytes(8);
        Status = reader.ReadByte();
        return true;
    }

    public override string ToString() => $"{Latitude / 10000000.0}, {Longitude / 10000000.0} at {TimeStamp} [{String.Join(", ", StatusFlags())}]";
}
