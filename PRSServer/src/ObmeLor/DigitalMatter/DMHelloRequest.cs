namespace ObmeLor.DigitalMatter;

/// <summary>
/// The device's first message: its serial number, IMEI (16 characters), SIM serial (21
/// characters), then its product ID; the revisions and flags after it are not read.
/// </summary>
public class DMHelloRequest : DMMessage
{
    public uint SerialNumber { get; private set; }

    public byte ProductID { get; private set; }

    protected override void DecodePayload(BinaryReader reader)
    {
        SerialNumber = reader.ReadUInt32();
        reader.ReadBytes(16 + 21);
        ProductID = reader.ReadByte();
    }
}
