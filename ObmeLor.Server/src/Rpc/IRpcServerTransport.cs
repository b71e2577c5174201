/*
 * Server-side RPC transport contract: typed command handlers are registered, the transport is
 * started and stopped, and events are exposed before and after a message.
 */
namespace ObmeLor.Rpc;

public interface IRpcServerTransport : IRpcTransport
{
    void AddHandler<TSender, TCommand, TProperties, TResult>(RpcCommandHandler<TSender, TCommand, TProperties, TResult> handler)
        where TSender : class
        where TCommand : IRpcCommand<TProperties, TResult>
        where TProperties : IRpcCommandParameters, new()
        where TResult : IRpcCommandResult, new();

    void Start();

    void Stop();

    event RpcTransportMessageEvent BeforeMessage;
    
    event RpcTransportMessageEvent AfterMessage;
    
    bool IsSecure();
}
