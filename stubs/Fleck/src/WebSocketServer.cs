// Stand-in for Fleck's WebSocketServer and IWebSocketConnection (package not served here): listens on
// a socket, wraps each client in TLS for a wss:// location, answers the WebSocket handshake and
// leaves the framing to System.Net.WebSockets.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Fleck;

/// <summary>
/// Fleck's interface also has Close, ConnectionInfo and ping and pong members; this stub has none
/// of them.
/// </summary>
public interface IWebSocketConnection
{
    Action OnOpen { get; set; }

    Action OnClose { get; set; }

    Action<Exception> OnError { get; set; }

    Action<byte[]> OnBinary { get; set; }

    Action<string> OnMessage { get; set; }

    Task Send(byte[] message);

    Task Send(string message);
}

public class WebSocketServer
{
    private readonly Uri _location;
    private readonly IPEndPoint _endPoint;

    /// <summary>Accepted clients take its NoDelay setting; closing it stops accepting.</summary>
    public Socket ListenerSocket { get; }

    /// <summary>Used for a wss:// location.</summary>
    public X509Certificate2? Certificate { get; set; }

    public WebSocketServer(string location, bool supportDualStack = true)
    {
        _location = new Uri(location);
        var address = IPAddress.Parse(_location.Host);
        // On all interfaces, dual stack listens on IPv6 and IPv4 at once.
        var dualStack = supportDualStack && Socket.OSSupportsIPv6 && address.Equals(IPAddress.Any);
        _endPoint = new IPEndPoint(dualStack ? IPAddress.IPv6Any : address, _location.Port);
        ListenerSocket = new Socket(_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        if (dualStack)
            ListenerSocket.DualMode = true;
    }

    /// <summary>Starts listening and returns at once; config sets the handlers of each new connection.</summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        ListenerSocket.Bind(_endPoint);
        ListenerSocket.Listen(512);
        var certificate = _location.Scheme == "wss"
            ? Certificate ?? throw new InvalidOperationException("A wss:// location needs a certificate")
            : null;
        // On the pool, so the socket loops resume there and never on the caller's UI context.
        _ = Task.Run(() => AcceptAsync(config, certificate));
    }

    private async Task AcceptAsync(Action<IWebSocketConnection> config, X509Certificate2? certificate)
    {
        while (true)
        {
            Socket client;
            try
            {
                client = await ListenerSocket.AcceptAsync();
            }
            catch (Exception)
            {
                return; // the listener was closed
            }
            client.NoDelay = ListenerSocket.NoDelay;
            var connection = new WebSocketConnection();
            config(connection);
            _ = connection.RunAsync(client, certificate);
        }
    }
}

internal sealed class WebSocketConnection : IWebSocketConnection
{
    private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private WebSocket? _socket;

    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<Exception> OnError { get; set; } = _ => { };
    public Action<byte[]> OnBinary { get; set; } = _ => { };
    public Action<string> OnMessage { get; set; } = _ => { };

    public Task Send(byte[] message) => SendAsync(message, WebSocketMessageType.Binary);

    public Task Send(string message) => SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);

    /// <summary>One frame at a time: WebSocket allows no overlapping sends. A closed connection sends nothing.</summary>
    private async Task SendAsync(byte[] data, WebSocketMessageType type)
    {
        if (_socket is not { State: WebSocketState.Open })
            return;
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await _socket.SendAsync(data, type, true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            OnError(e);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    internal async Task RunAsync(Socket client, X509Certificate2? certificate)
    {
        Stream stream = new NetworkStream(client, true);
        try
        {
            if (certificate != null)
            {
                var ssl = new SslStream(stream);
                await ssl.AuthenticateAsServerAsync(certificate);
                stream = ssl;
            }

            var key = await ReadHandshakeKeyAsync(stream);
            if (key == null)
            {
                await stream.WriteAsync("HTTP/1.1 400 Bad Request\r\nConnection: close\r\n\r\n"u8.ToArray());
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));

            _socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            OnOpen();
            try
            {
                await ReceiveAsync(_socket);
            }
            catch (Exception e)
            {
                OnError(e);
            }
            OnClose();
        }
        catch (Exception e)
        {
            OnError(e);
        }
        finally
        {
            _socket?.Dispose();
            await stream.DisposeAsync();
        }
    }

    private async Task ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16384];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
                continue;
            var data = message.ToArray();
            message.SetLength(0);
            if (result.MessageType == WebSocketMessageType.Binary)
                OnBinary(data);
            else
                OnMessage(Encoding.UTF8.GetString(data));
        }
    }

    /// <summary>Reads the HTTP upgrade request up to its blank line; null when it ends early or has no key.</summary>
    private static async Task<string?> ReadHandshakeKeyAsync(Stream stream)
    {
        var header = new StringBuilder();
        var one = new byte[1];
        while (header.Length < 4 || header.ToString(header.Length - 4, 4) != "\r\n\r\n")
        {
            if (header.Length > 16384 || await stream.ReadAsync(one) == 0)
                return null;
            header.Append((char)one[0]);
        }
        foreach (var line in header.ToString().Split("\r\n"))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line[..colon].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return null;
    }
}
