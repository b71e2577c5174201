/*
 * Exception that carries an RpcError code alongside its message text.
 */
using System;

namespace ObmeLor.Rpc;

public class RpcException : Exception
{
    public RpcError Error { get; set; }

    public RpcException(string message, RpcError error)
        : base(message)
    {
        Error = error;
    }
}
