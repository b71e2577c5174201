/*
 * Carries the session of a closed RPC transport and a close event type fixed at construction.
 */
namespace ObmeLor.Rpc;

public class RpcTransportCloseArgs
{
    public IRpcSession Session { get; set; }
    public RpcTransportCloseEventType Type { get; }
    
    public RpcTransportCloseArgs(IRpcSession session, RpcTransportCloseEventType type)
    {
        Session = session;
        Type = type;
    }
}
