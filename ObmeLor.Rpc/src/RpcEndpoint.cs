/*
 * Defines what RPC command parameters, results and sessions must provide: binary serialization and
 * text descriptions, and a session's identity, client platform, version and user.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public interface IRpcCommandParameters : ISerializeBinary
{
    string FullDescription();
    string ShortDescription();
}

public interface IRpcCommandResult : ISerializeBinary
{
    string FullDescription();
}

public interface IRpcSession
{
    Guid ID { get; set; }

    Platform Platform { get; set; }
    string Version { get; set; }

    string UserID { get; set; }
    Guid UserGuid { get; set; }
}
