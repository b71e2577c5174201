/*
 * Frames one request or response for transport as an ID, a method code and a JSON payload. It
 * writes these to a binary stream and reads them back in the same order.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ObmeLor.Integration.Logikal;

public class LogikalMessage: ICoreFormattable
{
    public Guid ID { get; set; }
    public LogikalMethod Method {get; set; }
    public string Payload {get; set; }


    /// <summary>
    /// Builds an error message with a fresh ID. The payload's Status keeps its default value of 0.
    /// </summary>
    public static LogikalMessage Error(string message)
    {
        return new LogikalMessage
        {
            ID = Guid.NewGuid(),
            Method = LogikalMethod.Error,
            Payload = JsonConvert.SerializeObject(new LogikalErrorResponse{
                Message = message
            })
        };
    }

    public void Write(BinaryWriter writer)
    {
        writer.Write(ID.ToByteArray());
        writer.Write((int)Method);
        // BinaryWriter writes this as a length-prefixed string, which ReadString expects. Read
        // must first take the 16 ID bytes and the 4-byte method code.
        writer.Write(Payload);
    }

    public void Read(BinaryReader reader)
    {
        ID = new Guid(reader.ReadBytes(16));
        Method = (LogikalMethod) reader.ReadInt32();
        Payload = reader.ReadString();
    }
}
