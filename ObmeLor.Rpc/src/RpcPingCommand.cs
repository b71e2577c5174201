/*
 * Ping round trip over RPC. The parameters and the result carry no data, write and read nothing,
 * and return null descriptions, so only the command itself crosses the wire.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcPingCommand : IRpcCommand<RpcPingParameters, RpcPingResult>
{
}

public class RpcPingParameters : IRpcCommandParameters
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
    }

    public string FullDescription()
    {
        return null;
    }

    public string ShortDescription()
    {
        return null;
    }
}

public class RpcPingResult : IRpcCommandResult
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
    }

    public string FullDescription()
    {
        return null;
    }
}
