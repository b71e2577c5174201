using System;
using H.Pipes;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;
using ObmeLor.Clients;
using WebSocket4Net;

namespace ObmeLor.Rpc;

public class RpcClientSocketTransport : RpcClientTransport, IDisposable
{
    private WebSocket _socket;
    private Task readTask;

    private string _host;
    public string Host => _host;
    private bool _connected = false;

    private string[] _urls;

    public RpcClientSocketTransport(string[] urls)
    {
        _urls = urls;
    }

    /// <summary>
    /// How long <see cref="Connect"/> waits for an existing socket to come back after it is
    /// reopened. Bounding the wait keeps a request from hanging forever when the server accepts
    /// the handshake but never finishes opening the socket, e.g. while it is still starting or a
    /// tunnel is still coming up. The caller is told the same way as any other failed connect -
    /// by returning false.
    /// </summary>
    private const int ReopenTimeoutMilliseconds = 30000;

    private ManualResetEventSlim openEvent = new ManualResetEventSlim();

    private readonly object _claimLock = new object();
    private CancellationToken _claimedBy;

    private WebSocket CreateSocket(string url, bool secure, CancellationToken ct)
    {
        WebSocket socket = null;
        var host = (secure ? "wss" : "ws") + "://" + url;
        try
        {
            socket = new WebSocket(host);
            var openEvent = new ManualResetEventSlim();
            var open = false;

            void OnOpen(object s, EventArgs e)
            {
                open = true;
                openEvent.Set();
            }

            void OnClose(object s, EventArgs e)
            {
                openEvent.Set();
            }

            void OnError(object s, SuperSocket.ClientEngine.ErrorEventArgs e)
            {
                openEvent.Set();
                Client_Error(s, e);
            }

            socket.Opened += OnOpen;
            socket.Closed += OnClose;
            
            socket.EnableAutoSendPing = true;
            socket.AutoSendPingInterval = 10;
            
            socket.Error += OnError;
            socket.MessageReceived += Client_MessageReceived;
            socket.DataReceived += Client_DataReceived;

            socket.Open();

            try
            {
                openEvent.Wait(ct);
            }
            catch (OperationCanceledException)
            {
                socket.Dispose();
                return null;
            }
            
            if (!open)
            {
                socket.Dispose();
                return null;
            }

            lock (_claimLock)
            {
                if (ct.IsCancellationRequested || ct == _claimedBy)
                {
                    socket.MessageReceived -= Client_MessageReceived;
                    socket.DataReceived -= Client_DataReceived;
                    socket.Close();
                    socket.Dispose();
                    return null;
                }
                _claimedBy = ct;
            }
            
            socket.Opened -= OnOpen;
            socket.Closed -= OnClose;
            socket.Error -= OnError;
            
            socket.Opened += Client_Opened;
            socket.Closed += Client_Closed;
            socket.Error += Client_Error;

            DoOpen();
            _host = url;

        }
        catch (Exception e)
        {
            Logger.Send(LogType.Error, ClientFactory.UserID, "Error in CreateSocket(): "+e.Message);
            throw;
        }

        return socket;
    }

    private void Client_Closed(object sender, EventArgs e)
    {
        var wasConnected = _connected;
        _connected = false;
        openEvent.Set();
        
        if (wasConnected)
            DoClose(RpcTransportCloseEventType.Close);
    }

    private void Client_DataReceived(object sender, DataReceivedEventArgs e)
    {
        var message = Serialization.ReadBinary<RpcMessage>(e.Data, BinarySerializationSettings.Latest);
        Accept(message);
    }

    private void Client_MessageReceived(object sender, MessageReceivedEventArgs e)
    {
        var message = Serialization.Deserialize<RpcMessage>(e.Message, false);
        Accept(message);
    }

    private void Client_Error(object sender, SuperSocket.ClientEngine.ErrorEventArgs e)
    {
        DoException(e.Exception);
        openEvent.Set();
    }

    private void Client_Opened(object sender, EventArgs e)
    {
        _connected = true;
        DoOpen();
        openEvent.Set();
    }

    public override Task<bool> ConnectAsync(CancellationToken ct = default)
        => Task.Run(() => Connect(ct), ct);

    public override Task SendAsync(RpcMessage message, CancellationToken ct = default)
        => Task.Run(() => Send(message), ct);

    public override Task DisconnectAsync()
        => Task.Run(Disconnect);

    public override bool Connect(CancellationToken ct = default)
    {
        if (_socket != null)
        {
            openEvent.Reset(); // reset Open/Close signal - waiting for OnOpen/OnClose
            if (_socket.State != WebSocketState.Connecting)
            {
                try
                {
                    _socket.Open();
                }
                catch (Exception e)
                {
                    DoException(e);
                    ResetSocket();
                    return false;
                }
            }

            // Reopening an existing socket can stall, so bound the wait rather than blocking
            // indefinitely. On timeout just drop the half-open socket and let the caller treat
            // it as a failed connect.
            if (!openEvent.Wait(ReopenTimeoutMilliseconds, ct))
            {
                DoException(new TimeoutException(
                    $"Timed out after {ReopenTimeoutMilliseconds}ms reopening the socket to '{_host}'."));
                ResetSocket();
                return false;
            }
            return _connected;
        }  
        
        // Try each candidate URL over both protocols (wss / ws) and take the first socket that
        // connects; the remaining attempts are cancelled. We wait for the winner rather than
        // firing and forgetting because the transport client caches its connection and doesn't
        // reconnect automatically.

        var childCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var attempts = new System.Collections.Generic.List<Task<WebSocket>>();
        foreach (var url in _urls)
        {
            attempts.Add(Task.Run(() => CreateSocket(url, true, childCts.Token)));   // secure
            attempts.Add(Task.Run(() => CreateSocket(url, false, childCts.Token)));  // insecure
        }

        while (attempts.Count > 0)
        {
            var finished = Task.WhenAny(attempts).Result;   // first attempt to complete
            if (finished.Result == null)
            {
                attempts.Remove(finished);                  // that one failed - keep waiting for the rest
                continue;
            }
            
            childCts.Cancel();  // cancel any pending connections - we've already got our response
            if (_socket != null)
                Logger.Send(LogType.Error, "", $"Socket already exists!");
            
            _socket = finished.Result;
            _connected = true;

            return _connected;
        }

        return _connected;
    }

    public override bool IsConnected()
    {
        var socket = _socket;
        if (socket is null) return false;
        return socket.State == WebSocketState.Open;
    }

    public override bool IsSecure()
    {
        return _socket?.Security.Certificates.Count > 0;
    }

    public override string ServerName()
    {
        return _host;
    }

    public override void Disconnect()
    {
        _socket?.Close();
    }

    public override void Send(RpcMessage message)
    {
        var s = Serialization.WriteBinary(message, BinarySerializationSettings.Latest);
        _socket?.Send(s, 0, s.Length);
    }

    protected override RpcClientTransport Clone()
    {
        return new RpcClientSocketTransport(_urls);
    }

    public void Dispose()
    {
        _socket?.Close();
        _socket?.Dispose();
    }

    public void ResetSocket()
    {
        _socket?.Close();
        _socket?.Dispose();

        _socket = null;
        _connected = false;
    }
}
