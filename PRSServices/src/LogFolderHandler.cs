/*
 * RPC command that returns the engine's data folder: the parameters carry nothing, the handler
 * reads Sender.AppDataFolder, and the result serialises it as one string.
 */
using ObmeLor.Core;
using ObmeLor.Rpc;

namespace PRSServices;

public class LogFolderCommand : IRpcCommand<LogFolderParameters, LogFolderResult>
{
}

public class LogFolderResult : IRpcCommandResult
{
    public string Folder { get; set; }

    /// <summary>
    /// Folder starts as an empty string rather than null, so an unset result still serialises a
    /// string.
    /// </summary>
    public LogFolderResult()
    {
        Folder = "";
    }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.WriteBinaryValue(Folder);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        // Reads the single string written by SerializeBinary; the two must stay in step.
        Folder = reader.ReadBinaryValue<string>();
    }

    public string FullDescription() => null;
}

public class LogFolderParameters : IRpcCommandParameters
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

public class LogFolderHandler : RpcCommandHandler<IEngine, LogFolderCommand, LogFolderParameters, LogFolderResult>
{
    protected override LogFolderResult Execute(IRpcSession session, LogFolderParameters parameters, Logger logger)
    {
        return new LogFolderResult
        {
            Folder = Sender.AppDataFolder
        };
    }

    public LogFolderHandler(IEngine sender) 
        : base(sender)
    {
    }
}
