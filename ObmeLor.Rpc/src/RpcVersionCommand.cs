/*
 * Requests a version string over RPC. The parameters are empty and describe themselves as Version.
 * The result carries one string that starts empty and is written and read as a single value.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcVersionCommand : IRpcCommand<RpcVersionParameters, RpcVersionResult>
{
}

public class RpcVersionParameters : IRpcCommandParameters
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
    }

    public string FullDescription() => "Version";

    public string ShortDescription() => FullDescription();
}

public class RpcVersionResult : IRpcCommandResult
{
    public string Version { get; set; } = "";

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Version);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Version = reader.ReadString();
    }

    public string FullDescription()
    {
        return null;
    }
}
