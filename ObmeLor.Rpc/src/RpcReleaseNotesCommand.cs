/*
 * Fetches release notes over RPC. The parameters carry nothing and describe themselves as
 * ReleaseNotes. The result holds one string that defaults to empty.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcReleaseNotesCommand: IRpcCommand<RpcReleaseNotesParameters, RpcReleaseNotesResult>
{
    
}

public class RpcReleaseNotesParameters : IRpcCommandParameters
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        
    }

    public string FullDescription()
    {
        return "ReleaseNotes";
    }

    public string ShortDescription() => FullDescription();
}

public class RpcReleaseNotesResult : IRpcCommandResult
{
    /// <summary>
    /// Starts empty rather than null, and is written and read as a single string.
    /// </summary>
    public string ReleaseNotes { get; set; } = "";
    
    
    
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(ReleaseNotes);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        ReleaseNotes = reader.ReadString();
    }

    public string FullDescription()
    {
        return null;
    }
}
