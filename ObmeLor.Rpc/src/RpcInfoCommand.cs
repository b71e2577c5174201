/*
 * Requests database information over RPC. The parameters carry no data and have no description.
 * The result holds one DatabaseInfo, written and read as a single binary value.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcInfoCommand : IRpcCommand<RpcInfoParameters,RpcInfoResult>
{
    
}

public class RpcInfoParameters : IRpcCommandParameters
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        
    }

    public string FullDescription() => null;

    public string ShortDescription() => null;
}

public class RpcInfoResult : IRpcCommandResult
{
    public DatabaseInfo Info { get; set; }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.WriteBinaryValue(Info);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Info = reader.ReadBinaryValue<DatabaseInfo>();
    }

    public string FullDescription()
    {
        return null;
    }
}
