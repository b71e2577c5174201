/*
 * Base for RPC server transports, generic over the connection type. Subclasses call DoOpen,
 * DoClose and DoException from their own callbacks, which create, remove or look up an
 * RpcServerSession keyed by connection and raise the matching events. Each incoming message goes
 * through DoMessage, which dispatches to the handler registered under the command name and builds
 * a reply that echoes the request's Id and Command. The IPusher members wrap a push object in an
 * RpcPush and send it as a "Push" message through the subclass's Send.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public abstract class RpcServerTransport<TConnection> : IPusher, IRpcServerTransport, IRpcTransport
{
    protected RpcServerTransport()
    {
    }

    /// <summary>
    /// Sessions are keyed by connection object, so TConnection needs stable equality. A connection
    /// has an entry only between DoOpen and DoClose.
    /// </summary>
    private ConcurrentDictionary<TConnection, RpcServerSession> _sessions = new ConcurrentDictionary<TConnection, RpcServerSession>();

    private Dictionary<string, IRpcCommandHandler> _handlers = new Dictionary<string, IRpcCommandHandler>();

    public abstract bool IsSecure();

    #region Connection Transport

    public abstract void Start();

    public abstract void Stop();

    public abstract void Send(TConnection connection, RpcMessage message);

    protected RpcServerSession CreateSession(TConnection connection)
    {
        RpcServerSession session = new RpcServerSession();
        // Indexer assignment means a repeated open on the same connection replaces its session
        // instead of failing.
        _sessions[connection] = session;
        return session;
    }

    public RpcServerSession GetSession(TConnection connection)
    {
        // ConcurrentDictionary rejects null keys, so a null connection gets a null session before
        // any lookup.
        if (connection == null) return null;
        _sessions.TryGetValue(connection, out var session);
        return session;
    }

    protected RpcServerSession DeleteSession(TConnection connection)
    {
        // Yields null when the connection had no session, for example a close without an open;
        // OnClose then receives a null session.
        _sessions.Remove(connection, out var session);
        return session;
    }

    #endregion

    #region Handler Maps

    public void AddHandler<TSender, TCommand, TProperties, TResult>(RpcCommandHandler<TSender, TCommand, TProperties, TResult> handler)
        where TSender : class
        where TCommand : IRpcCommand<TProperties, TResult>
        where TProperties : IRpcCommandParameters, new()
        where TResult : IRpcCommandResult, new()
    {
        // The key is the command type's short Name without namespace, matched against
        // RpcMessage.Command. Two command types with the same name collide, and the later
        // registration wins.
        _handlers[typeof(TCommand).Name] = handler;
    }

    #endregion

    #region Service Events

    public event RpcTransportOpenEvent OnOpen;

    protected void DoOpen(TConnection connection)
    {
        RpcServerSession session = CreateSession(connection);
        // Raised after the session is stored, so handlers can already find it through GetSession.
        OnOpen?.Invoke(this, new RpcTransportOpenArgs(session));
    }

    public event RpcTransportCloseEvent OnClose;

    protected void DoClose(TConnection connection, RpcTransportCloseEventType type)
    {
        RpcServerSession session = DeleteSession(connection);
        // The session is removed before OnClose fires, so handlers receive it even though
        // GetSession no longer finds it.
        OnClose?.Invoke(this, new RpcTransportCloseArgs(session, type));
    }

    public event RpcTransportExceptionEvent OnException;

    protected void DoException(TConnection connection, Exception e)
    {
        RpcServerSession session = GetSession(connection);
        OnException?.Invoke(this, new RpcTransportExceptionArgs(session, e));
    }

    public event RpcTransportMessageEvent BeforeMessage;
    protected void DoBeforeMessage(RpcServerSession session, RpcMessage message)
    {
        BeforeMessage?.Invoke(this, new RpcTransportMessageArgs(session, message));
    }

    public event RpcTransportMessageEvent AfterMessage;
    protected void DoAfterMessage(RpcServerSession session, RpcMessage message)
    {
        AfterMessage?.Invoke(this, new RpcTransportMessageArgs(session, message));
    }

    /// <summary>
    /// Returns null only for a null message; otherwise it returns a reply whose Error gives the
    /// outcome. For example, a command "Foo" with no handler from an opened connection raises
    /// OnException, sets CommandNotFound with no payload and still raises AfterMessage.
    /// </summary>
    public RpcMessage DoMessage(TConnection connection, RpcMessage message)
    {
        if (message == null)
        {
            DoException(connection, new Exception("NULL Message Received"));
            return null;
        }
        
        // The logger carries the message Id so that handler log lines can be tied to this request.
        Logger logger = new Logger(message.Id);

        // The reply is built before the try so the outer catch can write an error into a reply
        // that already echoes Id and Command.
        RpcMessage result = new RpcMessage
        {
            Id = message.Id,
            Command = message.Command
        };
        
        try
        {
            RpcServerSession session = GetSession(connection);

            // BeforeMessage fires even when the connection has no session, in which case its
            // session argument is null.
            DoBeforeMessage(session, message);


            if (session != null)
            {
                result = new RpcMessage()
                {
                    Id = message.Id,
                    Command = message.Command
                };
                if (_handlers.TryGetValue(message.Command, out var handler))
                {
                    try
                    {
                        result.Payload = handler.Execute(session, message.Payload, logger);
                    }
                    catch (RpcException e)
                    {
                        // An RpcException becomes its message as UTF-8 payload plus its own error
                        // code. Any other exception falls through to the outer catch and becomes
                        // InternalError.
                        result.Payload = System.Text.Encoding.UTF8.GetBytes(e.Message);
                        result.Error = e.Error;
                    }
                }
                else
                {
                    DoException(connection, new Exception("Command Not Found"));
                    result.Error = RpcError.CommandNotFound;
                }

                // AfterMessage sees handler results and CommandNotFound replies. It does not fire
                // for missing sessions or for internal errors caught below.
                DoAfterMessage(session, result);
            }
            else
            {
                DoException(connection, new Exception("Session not Found"));
                result.Error = RpcError.SessionNotFound;
            }
        }
        catch (Exception e)
        {
            DoException(connection, e);
            result.Payload = System.Text.Encoding.UTF8.GetBytes(e.Message);
            result.Error = RpcError.InternalError;
        }

        return result;
    }

    #endregion

    #region IPusher Implementation

    public void PushToAll<TPush>(TPush push)
        where TPush : BaseObject
    {
        // One message with a single new Guid is built once and sent to every connection in turn.
        // Keys is a snapshot, so connections opened during the loop are not included.
        RpcMessage message = new RpcMessage(Guid.NewGuid(), "Push", Serialization.WriteBinary(RpcPush.Create(push), BinarySerializationSettings.Latest));
        foreach (var connection in _sessions.Keys)
        {
            Send(connection, message);
        }
    }

    public void PushToSession<TPush>(Guid session, TPush push)
        where TPush : BaseObject
    {
        RpcMessage message = new RpcMessage(Guid.NewGuid(), "Push", Serialization.WriteBinary(RpcPush.Create(push), BinarySerializationSettings.Latest));
        // Linear scan by session ID. With no match, FirstOrDefault yields a default pair whose Key
        // is default(TConnection), and the send is skipped.
        var connection = _sessions.FirstOrDefault(x => x.Value.ID == session).Key;
        if (connection != null)
        {
            Send(connection, message);
        }
    }

    public void PushToSession(Guid session, Type TPush, BaseObject push)
    {
        // Same envelope as the generic overload, but the RpcPush is filled directly from the
        // runtime Type instead of going through RpcPush.Create.
        RpcMessage message = new RpcMessage(Guid.NewGuid(), "Push", Serialization.WriteBinary(new RpcPush() { Object = push, Type = TPush }, BinarySerializationSettings.Latest));
        var connection = _sessions.FirstOrDefault(x => x.Value.ID == session).Key;
        if (connection != null)
        {
            Send(connection, message);
        }
    }
    
    public IEnumerable<Guid> GetUserSessions(Guid user)
    {
        // Lazy query: the session values are read when the caller enumerates, not when this method
        // returns.
        return _sessions.Values.Where(x => x.UserGuid == user).Select(x => x.ID);    
    }

    public IEnumerable<Guid> GetSessions(Platform platform)
    {
        return _sessions.Values.Where(x => x.Platform == platform).Select(x => x.ID);
    }
    
    #endregion
    
}
