using System.Runtime.CompilerServices;
using ObmeLor.Clients;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

/// <summary>
/// Attaches a single OnMessage subscription per transport so that inbound <c>Push</c>
/// commands are dispatched through <see cref="ObmeLor.Clients.ClientFactory.PushHandlers"/>.
/// Transports are weakly tracked via <see cref="ConditionalWeakTable{TKey,TValue}"/>;
/// the per-transport subscription is released automatically when the transport itself
/// is garbage collected.
/// </summary>
internal static class RpcClientPushRouter
{
    /// <summary>
    /// Only the presence of the key matters; the value is a shared marker that does not keep the
    /// transport alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IRpcClientTransport, object> _routed = new();
    private static readonly object _marker = new object();
    private static readonly object _gate = new object();

    public static void Ensure(IRpcClientTransport transport)
    {
        // The lock makes the lookup and Add atomic, so two concurrent calls cannot subscribe
        // twice.
        lock (_gate)
        {
            if (_routed.TryGetValue(transport, out _))
                return;
            _routed.Add(transport, _marker);
            transport.OnMessage += HandleMessage;
        }
    }

    private static void HandleMessage(IRpcTransport transport, RpcTransportMessageArgs e)
    {
        var message = e.Message;
        // Messages whose command is not "Push" are left to other subscribers.
        if (message is null || message.Command != "Push")
            return;

        var push = Serialization.ReadBinary<RpcPush>(message.Payload, BinarySerializationSettings.Latest);
        ClientFactory.PushHandlers.Push(push.Type, push.Object);
    }
}
