using PRSServer;

namespace ObmeLor.DigitalMatter;

/// <summary>
/// Cuts messages from a connection's bytes, makes the message and field classes by their type
/// bytes and, once initialised with a format, appends each message to a dump file.
/// </summary>
public static class DMFactory
{
    public const byte HelloRequest = 0, HelloResponse = 1, DataRequest = 4, ConfirmRequest = 5, ConfirmResponse = 6;

    public const byte GPSField = 0, AnalogueDataField16 = 6, BluetoothTagList = 27, BluetoothTagData = 28;

    private static DumpFormat Format;
    private static string? DumpFile;
    private static readonly object DumpLock = new();

    public static void Initialise(DumpFormat format, string dumpFile)
    {
        Format = format;
        DumpFile = dumpFile;
    }

    /// <summary>
    /// The length of the whole message at the front of the buffer, header included, or of the
    /// header alone while it is incomplete.
    /// </summary>
    public static int PeekPayloadLength(List<byte> buffer)
    {
        if (buffer.Count < DMMessage.HeaderLength)
            return DMMessage.HeaderLength;
        return DMMessage.HeaderLength + (buffer[3] | buffer[4] << 8);
    }

    /// <summary>
    /// Decodes the message at the front of the buffer and leaves the buffer as it is; throws if the
    /// message is incomplete or malformed.
    /// </summary>
    public static DMMessage? ParseMessage(List<byte> buffer)
    {
        var length = PeekPayloadLength(buffer);
        if (buffer.Count < length)
            throw new Exception($"Incomplete message: {buffer.Count} of {length} bytes");
        var data = buffer.GetRange(0, length).ToArray();
        Dump(data);
        DMMessage message = data[2] switch
        {
            HelloRequest => new DMHelloRequest(),
            DataRequest => new DMDataRequest(),
            ConfirmRequest => new DMConfirmRequest(),
            _ => new DMMessage()
        };
        message.Decode(data);
        return message;
    }

    internal static DMField CreateField(byte type)
    {
        DMField field = type switch
        {
            GPSField => new DMGPSField(),
            AnalogueDataField16 => new DMAnalogueDataField16(),
            BluetoothTagList => new DMBluetoothTagList(),
            BluetoothTagData => new DMBluetoothTagData(),
            _ => new DMField()
        };
        field.Type = type;
        return field;
    }

    public static string GetFieldName(byte type) => type switch
    {
        GPSField => "GPS Data",
        AnalogueDataField16 => "Analogue Data (16-bit)",
        BluetoothTagList => "Bluetooth Tag List",
        BluetoothTagData => "Bluetooth Tag Data",
        _ => $"Field {type}"
    };

    /// <summary>
    /// No table of product names is known, so a device is named by its product ID.
    /// </summary>
    public static string GetDeviceName(byte productID) => $"Product {productID}";

    /// <summary>
    /// Raw writes the message's bytes; SemiParsed splits off the header and writes its type and
    /// length before the payload's bytes.
    /// </summary>
    private static void Dump(byte[] data)
    {
        if (Format == DumpFormat.None || String.IsNullOrWhiteSpace(DumpFile))
            return;
        var line = Format == DumpFormat.Raw
            ? BitConverter.ToString(data)
            : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} Type {data[2]}, {data.Length - DMMessage.HeaderLength} bytes: {BitConverter.ToString(data[DMMessage.HeaderLength..])}";
        lock (DumpLock)
            File.AppendAllText(DumpFile, line + Environment.NewLine);
    }
}
