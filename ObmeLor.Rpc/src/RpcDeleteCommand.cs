/*
 * Describes an RPC delete of a set of entities of one type, with an audit note, and returns an
 * empty result. The type crosses the wire as its entity name and is resolved back to a Type on
 * reading, so both ends must know that entity.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcDeleteCommand : IRpcCommand<RpcDeleteParameters, RpcDeleteResult>, IRpcLogCommand
{
}

public class RpcDeleteParameters : IRpcCommandParameters
{
    public string CommandName => $"Delete";

    public Type Type { get; set; } 
    public Guid[] IDs { get; set; } 
    public string AuditNote { get; set; }
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Type.EntityName());
        
        writer.WriteBinaryValue(IDs);
        writer.Write(AuditNote);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Type = reader.ReadString().GetEntity();
        IDs = reader.ReadBinaryValue<Guid[]>();
        AuditNote = reader.ReadString();
    }
    
    /// <summary>
    /// Lists every id: with two IDs the text is Delete{Type.Name}(2), followed by both Guids joined
    /// by commas.
    /// </summary>
    public string FullDescription() => $"Delete{Type.Name}({IDs.Length}) IDs=[{String.Join(',', IDs)}]";

    public string ShortDescription() => $"Delete{Type.Name}({IDs.Length})";
}

public class RpcDeleteResult : IRpcCommandResult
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
