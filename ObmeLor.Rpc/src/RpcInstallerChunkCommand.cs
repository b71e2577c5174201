/*
 * Fetches one slice of the installer over RPC. The parameters give a 64-bit offset and a 32-bit
 * length. The result returns those bytes with the installer's total size, so a caller can tell
 * when everything has been read.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcInstallerChunkCommand: IRpcCommand<RpcInstallerChunkParameters, RpcInstallerChunkResult>
{
    
}

public class RpcInstallerChunkParameters: IRpcCommandParameters
{
    public long Offset { get; set; }
    public int Length { get; set; }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Offset);
        writer.Write(Length);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Offset = reader.ReadInt64();
        Length = reader.ReadInt32();
    }

    public string FullDescription() => $"Installer chunk @{Offset} ({Length} bytes)";

    public string ShortDescription() => $"Installer chunk";
}

public class RpcInstallerChunkResult: IRpcCommandResult
{
    public long TotalLength { get; set; }
    public byte[] Chunk { get; set; }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(TotalLength);
        // A null chunk is written as length zero, so it reads back as an empty array rather than
        // null.
        if (Chunk != null)
        {
            writer.Write(Chunk.Length);
            writer.Write(Chunk);
        }
        else
        {
            writer.Write(0);
        }
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        TotalLength = reader.ReadInt64();
        // The Int32 length prefix is read first and sets how many bytes follow.
        Chunk = reader.ReadBytes(reader.ReadInt32());
    }

    public string FullDescription()
    {
        return $"Installer chunk ({Chunk?.Length ?? 0} of {TotalLength} bytes)";
    }
}
