/*
 * Serves RPC over WebSockets with Fleck, using plain ws or, when a certificate is given, wss.
 * Start wires each accepted socket's open, close and error callbacks to the base class session
 * events. Each binary or text frame goes to DoMessage on a thread-pool task, and the reply is sent
 * in the same encoding the request arrived in. Server-initiated Send uses binary encoding.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Fleck;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

public class RpcServerSocketConnection
{
    public IWebSocketConnection Connection { get; set; }

    public RpcServerSocketConnection(IWebSocketConnection connection)
    {
        Connection = connection;
    }
}

public class RpcServerSocketTransport : RpcServerTransport<RpcServerSocketConnection>
{
    /// <summary>
    /// The certificate is static, so all instances share it. Each constructor overwrites it, null
    /// included, and IsSecure reads this shared value.
    /// </summary>
    public static X509Certificate2 Certificate { get; set; }

    private WebSocketServer _server;

    public override bool IsSecure()
    {
        return Certificate != null;
    }
    
    public RpcServerSocketTransport(int port, X509Certificate2 certificate = null) : base()
    {
        Certificate = certificate;
        
        String WebSocketProtocol = certificate != null ? "wss" : "ws";
        _server = new WebSocketServer($"{WebSocketProtocol}://0.0.0.0:{port}", true);
        // Disabling Nagle's algorithm sends small RPC replies without waiting to batch them.
        _server.ListenerSocket.NoDelay = true;
        if (Certificate != null){
            _server.Certificate = Certificate;
        }
    }

    public override void Start()
    {
        _server?.Start((socket) =>
        {
            // One wrapper per socket is captured by every callback, so the same object serves as
            // the session key across open, message and close.
            RpcServerSocketConnection connection = new RpcServerSocketConnection(socket);
            socket.OnOpen = () => ConnectionOpened(connection);
            socket.OnClose = () => ConnectionClosed(connection);
            socket.OnError = (e) => ConnectionException(connection, e);

            socket.OnBinary = (data) =>
            {
                // Work moves off Fleck's callback thread onto a task that is not awaited, so
                // several frames from one socket can be handled at once and replies can go out in
                // a different order than their requests; the echoed Id pairs them.
                _ = Task.Run(() =>
                {
                    RpcMessage incoming = Serialization.ReadBinary<RpcMessage>(data, BinarySerializationSettings.Latest);
                    byte[] bytes = Serialization.WriteBinary(DoMessage(connection, incoming), BinarySerializationSettings.Latest);
                    socket.Send(bytes);
                });
            };
            
            socket.OnMessage = (data) =>
            {
                _ = Task.Run(() =>
                {
                    // Text frames use the non-binary serializer, and the reply goes back as text.
                    RpcMessage incoming = Serialization.Deserialize<RpcMessage>(data, false);
                    RpcMessage outgoing = DoMessage(connection, incoming);
                    socket.Send(Serialization.Serialize(outgoing, false));
                });
            };
        });
    }

    public override void Send(RpcServerSocketConnection connection, RpcMessage message)
    {
        connection.Connection.Send(Serialization.WriteBinary(message, BinarySerializationSettings.Latest));
    }

    public override void Stop()
    {
        // Only the listening socket is closed here; sockets that are already connected are not
        // touched by this call.
        _server?.ListenerSocket.Close();
    }

    public void ConnectionOpened(RpcServerSocketConnection connection)
    {
        DoOpen(connection);
    }

    public void ConnectionException(RpcServerSocketConnection connection, Exception e)
    {
        DoException(connection, e);
    }

    public void ConnectionClosed(RpcServerSocketConnection connection)
    {
        DoClose(connection, RpcTransportCloseEventType.Unknown);
    }
}
