/*
 * Carries result tables by string key. The binary form is the base fields, a count, then each key
 * followed by its serialized table, and it is read back in that order.
 */
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class MultiQueryResponse : Response, ISerializeBinary 
{
    public MultiQueryResponse()
    {
        Tables = new Dictionary<string, CoreTable>();
    }
    
    public Dictionary<string, CoreTable> Tables { get; set; }
    
    public override void DeserializeBinary(CoreBinaryReader reader)
    {
        base.DeserializeBinary(reader);
        // Cleared first, so reading into a reused instance leaves only the tables from the stream;
        // a repeated key keeps the last table read.
        Tables.Clear();
        var count = reader.ReadInt32();
        for (var index = 0; index < count; index++)
        {
            var key = reader.ReadString();
            var table = new CoreTable();
            table.DeserializeBinary(reader);
            Tables[key] = table;
        }
    }

    public override void SerializeBinary(CoreBinaryWriter writer)
    {
        base.SerializeBinary(writer);
        writer.Write(Tables.Count);
        foreach (var (key, table) in Tables)
        {
            writer.Write(key);
            table.SerializeBinary(writer);
        }
    }
}
