using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;

namespace ObmeLor.Rpc;

/// <summary>
/// Client transport over the standard System.Net.WebSockets.ClientWebSocket - an alternative to
/// the WebSocket4Net-based <see cref="RpcClientSocketTransport"/>.
///
/// Each RPC message travels as its own binary frame whose payload is the message serialized with
/// <see cref="Serialization"/> binary serialization - the same codec the Sockets transport already
/// uses. Request/response correlation and timeouts are handled a level up, in
/// <see cref="RpcClientTransport"/>, keyed on the message Id.
///
/// Open/Close/Exception/Message events are raised at the same level as the Sockets transport, so
/// switching transports needs only a small change at the call site.
/// </summary>
public class RpcClientWebSocketTransport : RpcClientTransport, IDisposable
{
    private string _host;
    private int _port;
    private bool _secure;

    // Candidate endpoints for the multi-URL (failover) constructor. Retained so the transport
    // can be cloned for pings without baking a specific endpoint at construction time.
    private readonly string[] _urls;

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _readCts;
    private Task? _readTask;
    private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
    
    public RpcClientWebSocketTransport(string host, int port, bool secure = false)
    {
        _host = host;
        _port = port;
        _secure = secure;
    }

    public RpcClientWebSocketTransport(string[] urls)
    {
        _urls = urls;
    }

    private static Uri BuildUri(string host, int port, bool secure)
        => new Uri($"{(secure ? "wss" : "ws")}://{host}:{port}");

    public override async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        if (IsConnected()) return true;

        if (_urls != null && _urls.Length > 0)
            return await ConnectAnyAsync(_urls, ct).ConfigureAwait(false);

        var socket = await TryConnectAsync(_host, _port, _secure, ct).ConfigureAwait(false);
        if (socket == null) return false;

        Activate(socket, _host, _port, _secure);
        return true;
    }

    /// <summary>
    /// Race secure (wss) and insecure (ws) candidates for each endpoint and take whichever finishes
    /// connecting first. The rest are cancelled rather than orphaned.
    /// </summary>
    private async Task<bool> ConnectAnyAsync(string[] urls, CancellationToken ct)
    {
        using var childCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var attempts = new System.Collections.Generic.List<Task<(ClientWebSocket socket, string host, int port, bool secure)?>>();
        foreach (var endpoint in urls)
        {
            if (!TryParseEndpoint(endpoint, out var host, out var port))
                continue;

            attempts.Add(TryConnectEndpointAsync(host, port, true, childCts.Token));   // secure
            attempts.Add(TryConnectEndpointAsync(host, port, false, childCts.Token));  // insecure
        }

        while (attempts.Count > 0)
        {
            var finished = await Task.WhenAny(attempts).ConfigureAwait(false);
            attempts.Remove(finished);

            var result = await finished.ConfigureAwait(false);
            if (result == null) continue;     // this one failed - keep waiting on the rest

            childCts.Cancel();                // first winner takes it - stop the others
            DisposeLosers(attempts);

            Activate(result.Value.socket, result.Value.host, result.Value.port, result.Value.secure);
            return true;
        }

        return false;
    }

    private async Task<(ClientWebSocket socket, string host, int port, bool secure)?> TryConnectEndpointAsync(
        string host, int port, bool secure, CancellationToken ct)
    {
        var socket = await TryConnectAsync(host, port, secure, ct).ConfigureAwait(false);
        return socket == null ? null : (socket, host, port, secure);
    }

    /// <summary>
    /// Attempt a single connection. On failure the socket is disposed and null returned - quietly,
    /// since the multi-URL path races speculative attempts where failures are expected; the
    /// single-URL path reports the exception through the standard RpcTransport event.
    /// </summary>
    private async Task<ClientWebSocket?> TryConnectAsync(string host, int port, bool secure, CancellationToken ct)
    {
        var socket = new ClientWebSocket();

        try
        {
            await socket.ConnectAsync(BuildUri(host, port, secure), ct).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            socket.Dispose();
            if (_urls == null || _urls.Length == 0)
                DoException(e);
            return null;
        }

        if (socket.State != WebSocketState.Open)
        {
            socket.Dispose();
            return null;
        }

        return socket;
    }

    /// <summary>
    /// Make a successfully-connected socket the authoritative one: record the endpoint, start the
    /// background receive loop, and raise the Open event. Shared by both connect paths.
    /// </summary>
    private void Activate(ClientWebSocket socket, string host, int port, bool secure)
    {
        _socket = socket;
        _host = host;
        _port = port;
        _secure = secure;

        _readCts = new CancellationTokenSource();
        _readTask = Task.Run(() => ReceiveLoop(_socket, _readCts.Token));

        DoOpen();
    }

    /// <summary>
    /// Once one candidate has won, dispose the sockets the cancellation left dangling - each is
    /// waited on so an attempt that finished just after the cancel isn't orphaned.
    /// </summary>
    private static void DisposeLosers(
        System.Collections.Generic.List<Task<(ClientWebSocket socket, string host, int port, bool secure)?>> remaining)
    {
        foreach (var attempt in remaining)
        {
            _ = attempt.ContinueWith(t =>
            {
                if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                    t.Result.Value.socket.Dispose();
            });
        }
    }

    private static bool TryParseEndpoint(string url, out string host, out int port)
    {
        host = "";
        port = 0;
        if (string.IsNullOrWhiteSpace(url)) return false;

        var colon = url.LastIndexOf(':');
        if (colon <= 0 || colon >= url.Length - 1) return false;

        host = url.Substring(0, colon);
        return int.TryParse(url.Substring(colon + 1), out port);
    }

    public override bool IsConnected()
        => _socket?.State == WebSocketState.Open;

    public override bool IsSecure()
        => _secure;
    
    public override string ServerName()
        => $"{_host}:{_port}";

    public override async Task SendAsync(RpcMessage message, CancellationToken ct = default)
    {
        var socket = _socket;
        if (socket is null || socket.State != WebSocketState.Open)
            throw new RpcException("Transport is not connected.", RpcError.ServerDisconnected);

        var bytes = Serialization.WriteBinary(message, BinarySerializationSettings.Latest);

        try
        {
            await _sendLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Each RPC message is its own binary frame, so EndOfMessage is always true.
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false);
            }
            finally
            {
                _sendLock.Release();
            }
        }
        catch (Exception e)
        {
            Fail(message, e);
            DoException(e);
        }
    }

    public override async Task DisconnectAsync()
    {
        try
        {
            _readCts?.Cancel();
        }
        catch
        {
            // The token source may already be disposed - nothing left to cancel.
        }

        var socket = _socket;
        if (socket != null && socket.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).ConfigureAwait(false);
            }
            catch
            {
                // Server may already be gone - closing is best-effort.
            }
        }

        socket?.Dispose();
        _socket = null;

        DoClose(RpcTransportCloseEventType.Close);
    }

    private async Task ReceiveLoop(ClientWebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[8192];

        try
        {
            while (!ct.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                using var ms = new MemoryStream();

                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Server initiated close. IsConnected() will flip to false (state is now
                        // CloseReceived/Closed), so the next request will reconnect first.
                        DoClose(RpcTransportCloseEventType.Close);
                        return;
                    }

                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);

                ms.Seek(0, SeekOrigin.Begin);
                var message = Serialization.ReadBinary<RpcMessage>(ms, BinarySerializationSettings.Latest);
                Accept(message);
            }
        }
        catch (OperationCanceledException)
        {
            // Disconnect() cancels the loop on its way out - not an error.
        }
        catch (Exception e)
        {
            DoException(e);
            DoClose(RpcTransportCloseEventType.Error);
        }
    }

    protected override RpcClientTransport Clone()
    {
        if (_urls == null || _urls.Length == 0)
            return new RpcClientWebSocketTransport(_host, _port, _secure);

        return new RpcClientWebSocketTransport(_urls);
    }

    public void Dispose()
    {
        // Disconnect cancels the read loop, whose catch blocks ensure the task completes
        // without leaving an unobserved exception.
        Disconnect();
        _readCts?.Dispose();
    }
}
