using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;

namespace ObmeLor.Clients;

// Different serializer protocols
public enum SerializerProtocol
{
    /// <summary>
    /// Rest and RPC are two different wire formats; client and server must use the same one.
    /// </summary>
    Rest,
    RPC,
    Rpc = RPC, WebSocket = RPC, Generic = Rest
}

/// <summary>
///     An enum mapping to the various RequestMethods available
/// </summary>
public enum RequestMethod 
{
    /// <summary>
    /// The name of each server operation.
    /// </summary>
    Info,
    Ping,
    Check2FA,
    
    Validate,
        
    MultiQuery,

    MultiDelete,
    Delete,

    Save,
    MultiSave,

    Query,

    Push,
        
    Version,
        
    ReleaseNotes,
    
    Installer,

    DeleteMultiple = MultiDelete, PushRequest = Push,
}

/// <summary>
///     An enum mapping to various http Status responses
/// </summary>
public enum StatusCode
{
    OK, // Http: StatusCode.OK @ 200
    /// <summary>
    /// Sent as HTTP 200 like OK, so it can only be told apart by this value.
    /// </summary>
    Incomplete, // Http: StatusCode.OK @ 200
    Error, // Http: StatusCode.BadRequest @ 400
    Unauthenticated, // Http: StatusCode.Unauthorized @ 401
    BadServer, // Http: StatusCode.InternalServerError @ 500

    Success = OK, Exception = Error, ServerError = BadServer,
    NotAuthenticated = Unauthenticated, InvalidSession = Unauthenticated, InvalidUser = Unauthenticated,
}
