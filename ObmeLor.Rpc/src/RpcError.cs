namespace ObmeLor.Rpc;

public enum RpcError
{
    /// <summary>
    /// NONE is the first member, so a default RpcError value means no error.
    /// </summary>
    NONE,
    DISCONNECTED,
    UNKNOWN,
    TIMEOUT,
    COMMANDNOTFOUND,
    SERVERERROR,
    BADMESSAGERECEIVED,
    SESSIONNOTFOUND,
    UNAUTHENTICATED,

    // The names the client and server use for the codes above.
    None = NONE,
    ServerDisconnected = DISCONNECTED,
    Unknown = UNKNOWN,
    Timeout = TIMEOUT,
    CommandNotFound = COMMANDNOTFOUND,
    InternalError = SERVERERROR,
    Exception = SERVERERROR,
    SessionNotFound = SESSIONNOTFOUND,
    UserNotFound = UNAUTHENTICATED,
}
