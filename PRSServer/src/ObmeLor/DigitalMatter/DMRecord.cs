namespace ObmeLor.DigitalMatter;

/// <summary>
/// One logged record: a sequence number, its time (seconds since 2013-01-01 UTC), a log reason,
/// then fields, each an ID byte, a length byte (255 means a two-byte length follows) and its data.
/// </summary>
public class DMRecord
{
    public static readonly DateTime Epoch = new DateTime(2013, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    public uint TimeStamp { get; private set; }

    public DMField[] Fields { get; private set; } = [];

    /// <summary>
    /// Device times are UTC; they are given in local time, as the Sigfox handler gives its own.
    /// </summary>
    public DateTime TimeStampToDateTime(uint timeStamp) => Epoch.AddSeconds(timeStamp).ToLocalTime();

    public IEnumerable<T> GetFields<T>() where T : DMField => Fields.OfType<T>();

    public void Decode(byte[] data)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        reader.ReadUInt32();
        TimeStamp = reader.ReadUInt32();
        reader.ReadByte();
        var fields = new List<DMField>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var field = DMFactory.CreateField(reader.ReadByte());
            int length = reader.ReadByte();
            if (length == 255)
                length = reader.ReadUInt16();
            field.Decode(reader.ReadBytes(length));
            fields.Add(field);
        }
        Fields = fields.ToArray();
    }
}
