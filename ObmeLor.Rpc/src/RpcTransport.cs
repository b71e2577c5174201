/*
 * Supplies the event contract for an RPC transport: argument classes and delegate types for open,
 * close, exception and message events. Each delegate receives the raising transport plus an args
 * object holding the session. IRpcTransport exposes the open, close and exception events.
 */
using System;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcTransportOpenArgs
{
    public IRpcSession Session { get; set; }

    public RpcTransportOpenArgs(IRpcSession session)
    {
        Session = session;
    }
}


/// <summary>
/// Close, Normal and Disconnected share Closed's value, so at run time none of them can be told
/// apart from Closed.
/// </summary>
public enum RpcTransportCloseEventType
{
    Closed,
    Error,
    Unknown,
    Close = Closed,
    Normal = Closed,
    Disconnected = Closed
}

public class RpcTransportExceptionArgs
{

    public IRpcSession Session { get; set; }

    public Exception Exception { get; }

    public RpcTransportExceptionArgs(IRpcSession session, Exception exception)
    {
        Session = session;
        Exception = exception;
    }
}

public class RpcTransportMessageArgs
{
    /// <summary>
    /// Session has a setter, unlike Message, so a handler can replace the session after the args
    /// are built.
    /// </summary>
    public IRpcSession Session { get; set; }

    public RpcMessage Message { get; }

    public RpcTransportMessageArgs(IRpcSession session, RpcMessage message)
    {
        Session = session;
        Message = message;
    }
}

public delegate void RpcTransportOpenEvent(IRpcTransport transport, RpcTransportOpenArgs e);

public delegate void RpcTransportCloseEvent(IRpcTransport transport, RpcTransportCloseArgs e);

public delegate void RpcTransportMessageEvent(IRpcTransport transport, RpcTransportMessageArgs e);

public delegate void RpcTransportExceptionEvent(IRpcTransport transport, RpcTransportExceptionArgs e);

public interface IRpcTransport
{
    event RpcTransportOpenEvent OnOpen;
    event RpcTransportCloseEvent OnClose;
    event RpcTransportExceptionEvent OnException;
}
