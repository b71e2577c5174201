/*
 * Carries a two-factor code check over RPC. The parameters pair a code with a session id, and the
 * result returns a single flag. Each side writes its fields in a fixed order that
 * DeserializeBinary must mirror.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcCheck2FACommand : IRpcCommand<RpcCheck2FAParameters, RpcCheck2FAResult>, IRpcLogCommand
{
}

public class RpcCheck2FAParameters : IRpcCommandParameters
{
    public string Code { get; set; }
    public Guid SessionId { get; set; }

    public RpcCheck2FAParameters() => Code = "";

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Code);
        writer.Write(SessionId);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        // Reads in the same order as SerializeBinary writes: the code string before the session
        // Guid.
        Code = reader.ReadString();
        SessionId = reader.ReadGuid();
    }

    public string FullDescription() => $"Check2FA({Code}, {SessionId})";

    public string ShortDescription() => FullDescription();
}

public class RpcCheck2FAResult : IRpcCommandResult
{
    public bool Valid { get; set; }

    /// <summary>
    /// A result that is never filled in reads as failed.
    /// </summary>
    public RpcCheck2FAResult() => Valid = false;

    public void SerializeBinary(CoreBinaryWriter writer) => writer.Write(Valid);

    public void DeserializeBinary(CoreBinaryReader reader) =>
        Valid = reader.ReadBoolean();

    public string FullDescription()
    {
        return Valid ? "success" : "failed";
    }
}
