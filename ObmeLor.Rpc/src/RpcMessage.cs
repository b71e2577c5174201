/*
 * Envelope for an RPC call: a message id, a command name, the serialized command payload and an
 * error code. It has two encodings that cannot be mixed. SerializeBinary writes the error as its
 * enum name through CoreBinaryWriter. Write and Read use a plain BinaryWriter with a raw length
 * prefix and the error as an Int32.
 */
using System;
using System.IO;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

[Serializable]
public class RpcMessage: ISerializeBinary, ICoreFormattable
{
    public Guid Id { get; set; }
    public string Command { get; set; }

    public byte[] Payload { get; set; }

    public RpcError Error { get; set; }

    public override string ToString()
    {
        return $"{Command} [{Error}]";
    }

    public RpcMessage()
    {
        Id = Guid.NewGuid();
        Command = "";
        Payload = Array.Empty<byte>();
        Error = RpcError.NONE;
    }
    
    /// <summary>
    /// Chains to the parameterless constructor first, then replaces its freshly generated Id with
    /// the given one.
    /// </summary>
    public RpcMessage(Guid id, string command, byte[] payload): this()
    {
        Id = id;
        Command = command;
        Payload = payload;
        Error = RpcError.NONE;
    }
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write(Command);
        writer.WriteBinaryValue(Payload);
        writer.Write(Error.ToString());
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Id = reader.ReadGuid();
        Command = reader.ReadString();
        Payload = reader.ReadBinaryValue<byte[]>();
        // An unrecognised error name does not throw; Error simply keeps its current value.
        if (Enum.TryParse<RpcError>(reader.ReadString(), out var err))
            Error = err;
    }

    public void Write(BinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write(Command);
        writer.Write(Payload.Length);
        writer.Write(Payload);
        writer.Write((int)Error);
    }

    public void Read(BinaryReader reader)
    {
        Id = reader.ReadGuid();
        Command = reader.ReadString();
        var len = reader.ReadInt32();
        Payload = reader.ReadBytes(len);
        Error = (RpcError)reader.ReadInt32();
    }
}
