/*
 * Declares the client side of an RPC transport: connecting and disconnecting, sending raw messages
 * or typed commands whose parameters and results serialize to binary, pinging, fetching database
 * info and reporting connection state, with each operation offered in blocking and async forms and
 * incoming messages raised through an event.
 */
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public interface IRpcClientTransport : IRpcTransport
{
    bool Connect(CancellationToken ct = default);
    Task<bool> ConnectAsync(CancellationToken ct = default);
    void Disconnect();
    Task DisconnectAsync();

    void Send(RpcMessage message);
    Task SendAsync(RpcMessage message, CancellationToken ct = default);

    /// <summary>
    /// TCommand appears in no parameter, so callers must name all three type arguments explicitly.
    /// </summary>
    TResult Send<TCommand, TParameters, TResult>(TParameters parameters)
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters, ISerializeBinary
        where TResult : IRpcCommandResult, ISerializeBinary, new();

    Task<TResult> SendAsync<TCommand, TParameters, TResult>(
        TParameters parameters,
        CancellationToken ct = default
    )
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters, ISerializeBinary
        where TResult : IRpcCommandResult, ISerializeBinary, new();

    bool Ping();
    Task<bool> PingAsync(CancellationToken ct = default);

    DatabaseInfo Info();

    Task<DatabaseInfo> InfoAsync(CancellationToken ct = default);

    bool IsConnected();
    bool IsSecure();
    string ServerName();

    event RpcTransportMessageEvent OnMessage;
}
