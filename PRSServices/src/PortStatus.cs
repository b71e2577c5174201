/*
 * Describes one port for status reports: its number, what it serves, and whether it is
 * unavailable, plain or secure, with binary serialisation for sending over RPC.
 */
using ObmeLor.Core;

namespace PRSServices;

public enum PortType
{
    None = 0,
    Database = 1,
    Session = 2,
    Web = 3,
    GPS = 4,
    Sigfox = 5,
    Certificate = 6,
    RPC = 7
}

public enum PortState
{
    Unavailable = 0,
    Available = 1,
    Secure = 2
}

public class PortStatus : ISerializeBinary
{
    public int Port { get; set; }
    public PortType Type { get; set; }

    public PortState State { get; set; }

    public PortStatus(int port, PortType type, PortState state)
    {
        Port = port;
        Type = type;
        State = state;
    }

    /// <summary>
    /// The default is port 0, type None and state Unavailable.
    /// </summary>
    public PortStatus()
    {
        Port = 0;
        Type = PortType.None;
        State = PortState.Unavailable;
    }

    /// <summary>
    /// Writes Port, then Type, then State; DeserializeBinary must read them in the same order.
    /// </summary>
    public void SerializeBinary(CoreBinaryWriter writer)
    {
        writer.Write(Port);
        writer.WriteBinaryValue(Type);
        writer.WriteBinaryValue(State);
    }

    public void DeserializeBinary(CoreBinaryReader reader)
    {
        Port = reader.ReadInt32();
        Type = reader.ReadBinaryValue<PortType>();
        State = reader.ReadBinaryValue<PortState>();
    }
}
