namespace ObmeLor.DigitalMatter;

/// <summary>
/// One message of the device's TCP protocol: the sync bytes 0x02 0x55, a type byte, the payload
/// length (two bytes, little-endian) and the payload. A type the server does not handle stays a
/// plain DMMessage, so its bytes can still be skipped.
/// </summary>
public class DMMessage : IDMObject
{
    public const int HeaderLength = 5;

    public byte Type { get; protected set; }

    /// <summary>
    /// The payload length from the header: the whole message takes CheckSum + 5 bytes.
    /// </summary>
    public ushort CheckSum { get; protected set; }

    public DMMessage()
    {
    }

    protected DMMessage(byte type)
    {
        Type = type;
    }

    /// <summary>
    /// Decodes a whole message, header included; throws if the header is wrong or the payload is
    /// shorter than the header says.
    /// </summary>
    public void Decode(byte[] data)
    {
        if (data.Length < HeaderLength || data[0] != 0x02 || data[1] != 0x55)
            throw new Exception("Invalid message header");
        Type = data[2];
        CheckSum = (ushort)(data[3] | data[4] << 8);
        if (data.Length < HeaderLength + CheckSum)
            throw new Exception($"Incomplete message: {data.Length} of {HeaderLength + CheckSum} bytes");
        using var reader = new BinaryReader(new MemoryStream(data, HeaderLength, CheckSum));
        DecodePayload(reader);
    }

    protected virtual void DecodePayload(BinaryReader reader)
    {
    }

    protected virtual void EncodePayload(BinaryWriter writer)
    {
    }

    public byte[] EncodeArray()
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream))
            EncodePayload(writer);
        var payload = stream.ToArray();
        CheckSum = (ushort)payload.Length;
        return [0x02, 0x55, Type, (byte)CheckSum, (byte)(CheckSum >> 8), .. payload];
    }
}
