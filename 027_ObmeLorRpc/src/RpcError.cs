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
}
