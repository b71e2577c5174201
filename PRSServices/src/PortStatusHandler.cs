/*
 * RPC command that reports the engine's ports: the parameters carry nothing, the handler calls
 * Sender.PortStatusList, and the result serialises the array as one value.
 */
using System;

using ObmeLor.Core;
using ObmeLor.Rpc;

namespace PRSServices;

public class PortStatusCommand : IRpcCommand<PortStatusParameters, PortStatusResult>
{
    public bool Log => false;
}

public class PortStatusResult : IRpcCommandResult
{
    public PortStatus[] Ports { get; set; }

    /// <summary>
    /// Starts as an empty array, so an unset result serialises as empty rather than null.
    /// </summary>
    public PortStatusResult()
    {
        Ports = new PortStatus[0];
    }

    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.WriteBinaryValue(Ports);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        // Reads back the single array value written by SerializeBinary.
        Ports = reader.ReadBinaryValue<PortStatus[]>();
    }

    public string FullDescription() => null;
}

/// <summary>
/// Has no fields to send.
/// </summary>
public class PortStatusParameters : IRpcCommandParameters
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
/// <summary>
/// Engines that keep the default PortStatusList return an empty array, which gives an empty result.
/// </summary>
public class PortStatusHandler : RpcCommandHandler<IEngine, PortStatusCommand, PortStatusParameters, PortStatusResult>
{
    protected override PortStatusResult Execute(IRpcSession session, PortStatusParameters parameters, Logger logger)
    {
        return new PortStatusResult { Ports = Sender.PortStatusList() };
    }

    public PortStatusHandler(IEngine sender) : base(sender)
    {
    }
}
