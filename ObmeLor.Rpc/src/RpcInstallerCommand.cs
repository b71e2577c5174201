/*
 * Requests the whole installer in one RPC result. The parameters are empty, and the result carries
 * the installer bytes behind an Int32 length prefix.
 */
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcInstallerCommand : IRpcCommand<RpcInstallerParameters, RpcInstallerResult>
{
}

public class RpcInstallerParameters : IRpcCommandParameters
{
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        
    }

    public string FullDescription() => "Installer";

    public string ShortDescription() => FullDescription();
}

public class RpcInstallerResult : IRpcCommandResult
{
    public byte[] Installer { get; set; }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        if (Installer != null)
        {
            writer.Write(Installer.Length);
            writer.Write(Installer);
        }
        else 
            writer.Write(0);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Installer = reader.ReadBytes(reader.ReadInt32());
        // Turns a zero-length read back into null, so a null installer survives the round trip. An
        // empty array sent by the writer also comes back as null.
        if (Installer.Length == 0) Installer = null;
    }

    public string FullDescription()
    {
        return null;
    }
}
