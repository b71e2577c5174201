namespace ObmeLor.DigitalMatter;

/// <summary>
/// A batch of logged records; each starts with its length (two bytes, counting themselves).
/// </summary>
public class DMDataRequest : DMMessage
{
    public DMRecord[] Records { get; private set; } = [];

    protected override void DecodePayload(BinaryReader reader)
    {
        var records = new List<DMRecord>();
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var record = new DMRecord();
            record.Decode(reader.ReadBytes(reader.ReadUInt16() - 2));
            records.Add(record);
        }
        Records = records.ToArray();
    }
}
