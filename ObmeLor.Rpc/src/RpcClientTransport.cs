/*
 * Serves as the shared base for RPC client transports: subclasses open, send and close the
 * connection and pass every decoded incoming message to Accept, while this class turns typed
 * commands into requests and matches replies to them. Outstanding requests live in a concurrent
 * dictionary from message Id to a completion source; Accept, Fail, DoClose and the timed wait each
 * complete or remove those entries. An incoming message with no waiting Id is treated as a server
 * push and raised as OnMessage on the thread pool. Ping and Info work on a clone, so the probe
 * uses its own connection.
 */
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ObmeLor.Core;
using ObmeLor.Clients;

namespace ObmeLor.Rpc;

public abstract class RpcClientTransport : IRpcClientTransport
{
    /// <summary>
    /// 1000 * 60 * 5 = 300000 ms, the limit the typed SendAsync waits for a reply.
    /// </summary>
    private const int DefaultRequestTimeout = 1000 * 60 * 5; // 5 minutes

    /// <summary>
    /// One session per transport instance, passed to every event this class raises.
    /// </summary>
    private RpcClientSession _session = new RpcClientSession();

    public abstract Task<bool> ConnectAsync(CancellationToken ct = default);

    public abstract Task DisconnectAsync();

    public abstract Task SendAsync(RpcMessage message, CancellationToken ct = default);

    public abstract bool IsConnected();

    public abstract bool IsSecure();
    
    public abstract string ServerName();

    protected abstract RpcClientTransport Clone();

    /// <summary>
    /// Blocks until ConnectAsync finishes; a subclass whose ConnectAsync calls Connect must
    /// override this, or the two would call each other without end.
    /// </summary>
    public virtual bool Connect(CancellationToken ct = default)
    {
        return ConnectAsync(ct).GetAwaiter().GetResult();
    }

    public virtual void Disconnect()
    {
        DisconnectAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// The OnOpen Event is fired once a connection is established
    /// </summary>
    public event RpcTransportOpenEvent? OnOpen;

    protected void DoOpen()
    {
        OnOpen?.Invoke(this, new RpcTransportOpenArgs(_session));
    }

    /// <summary>
    /// The OnClose event is fired once a connection is closed
    /// </summary>
    public event RpcTransportCloseEvent? OnClose;

    /// <summary>
    /// Completes every waiting request with ServerDisconnected before OnClose, so callers fail at
    /// once instead of after the timeout; TrySetResult skips entries already completed, and removal
    /// is left to AwaitResponseAsync.
    /// </summary>
    protected void DoClose(RpcTransportCloseEventType type)
    {
        foreach (var pair in _pending)
        {
            pair.Value.TrySetResult(new RpcMessage
            {
                Id = pair.Key,
                Error = RpcError.ServerDisconnected
            });
        }

        OnClose?.Invoke(this, new RpcTransportCloseArgs(_session, type));
    }

    public event RpcTransportExceptionEvent? OnException;

    protected void DoException(Exception e)
    {
        OnException?.Invoke(this, new RpcTransportExceptionArgs(_session, e));
    }

    /// <summary>
    /// Sends a message over the transport - this is known as PUSH
    /// </summary>
    /// <param name="message"></param>
    public virtual void Send(RpcMessage message)
    {
        SendAsync(message).GetAwaiter().GetResult();
    }

    public TResult Send<TCommand, TParameters, TResult>(TParameters parameters)
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters, ISerializeBinary
        where TResult : IRpcCommandResult, ISerializeBinary, new()
        => SendAsync<TCommand, TParameters, TResult>(parameters).GetAwaiter().GetResult();

    public async Task<TResult> SendAsync<TCommand, TParameters, TResult>(TParameters parameters, CancellationToken ct = default)
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters, ISerializeBinary
        where TResult : IRpcCommandResult, ISerializeBinary, new()
    {
        // Connects first if needed, so a request after a dropped connection reconnects on its own.
        await CheckConnectionAsync<TCommand, TParameters, TResult>(ct).ConfigureAwait(false);

        var request = new RpcMessage
        {
            Id = Guid.NewGuid(),
            Command = typeof(TCommand).Name,
            Payload = Serialization.WriteBinary(parameters, BinarySerializationSettings.Latest)
        };
        
        // Queued before sending, so a reply that arrives before SendAsync returns still finds its
        // entry in Accept rather than being treated as a push.
        var tcs = QueueAsync(request.Id);

        try
        {
            await SendAsync(request, ct).ConfigureAwait(false);
        }
        catch (Exception)
        {
            // AwaitResponseAsync, which normally removes the entry, is never reached on a send
            // failure, so the entry is removed here.
            _pending.TryRemove(request.Id, out _);
            throw;
        }

        // A timeout comes back as a message with Error = Timeout, not as an exception.
        var response = await AwaitResponseAsync(request.Id, tcs, DefaultRequestTimeout, ct).ConfigureAwait(false);
        
        if (response == null)
            throw new Exception($"{typeof(TCommand).Name}({request.Id}) returned NULL");

        // None means the payload is the serialized result; Exception means the payload is UTF-8
        // error text; any other code, such as Timeout or ServerDisconnected, becomes an
        // RpcException that carries the code.
        switch (response.Error)
        {
            case RpcError.None:
                var result = Serialization.ReadBinary<TResult>(response.Payload, BinarySerializationSettings.Latest);
                if (result == null)
                    throw new Exception($"Cannot Deserialize {typeof(TCommand).Name}({request.Id})");
                return result;
            case RpcError.Exception:
                throw new RpcException(Encoding.UTF8.GetString(response.Payload), response.Error);
            default:
                throw new RpcException($"Server error in {typeof(TCommand).Name}({request.Id}): {response.Error}", response.Error);
        }
    }

    private async Task CheckConnectionAsync<TCommand, TParameters, TResult>(CancellationToken ct)
        where TCommand : IRpcCommand<TParameters, TResult>
        where TParameters : IRpcCommandParameters
        where TResult : IRpcCommandResult
    {
        if (IsConnected())
            return;

        // A failed connect surfaces as an RpcException with ServerDisconnected, the same error
        // callers get when the link drops mid-request.
        if (!await ConnectAsync(ct).ConfigureAwait(false))
            throw new RpcException($"Transport Disconnected: {typeof(TCommand).Name}()", RpcError.ServerDisconnected);
    }

    /// <summary>
    /// Called when a message failed to send
    /// </summary>
    /// <param name="message"></param>
    public void Fail(RpcMessage message, Exception e)
    {
        CoreUtils.LogException("", e, "Message Failed");
        // Only acts while the request is still pending; the awaiting SendAsync then rethrows e
        // when it awaits the completion source.
        if (_pending.TryGetValue(message.Id, out var tcs))
        {
            tcs.TrySetException(e);
        }
    }

    /// <summary>
    /// Called when a message is received from the server
    /// </summary>
    /// <param name="message"></param>
    public void Accept(RpcMessage message)
    {
        // A null message is dropped.
        if (message is null) return;

        // A known Id means a reply; a duplicate reply is ignored by TrySetResult.
        if (_pending.TryGetValue(message.Id, out var tcs))
        {
            tcs.TrySetResult(message);
            return;
        }

        // Pushes run on the thread pool so a slow handler does not hold up the receiving thread; a
        // failure is logged, not rethrown.
        _ = Task.Run(() => DoMessage(message))
                .ContinueWith(task =>
                {
                    if (task.Exception != null)
                        Logger.Send(LogType.Error, "", $"Error in RPC Client Push: {CoreUtils.FormatException(task.Exception)}");
                });
    }

    public TaskCompletionSource<RpcMessage> QueueAsync(Guid id)
    {
        // Continuations run asynchronously, so the waiting request resumes off the thread that
        // called Accept.
        var tcs = new TaskCompletionSource<RpcMessage>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        // The indexer replaces any entry that already has the same Id.
        _pending[id] = tcs;

        return tcs;
    }

    private ConcurrentDictionary<Guid, TaskCompletionSource<RpcMessage>> _pending = new();
    
    private async Task<RpcMessage?> AwaitResponseAsync(Guid id, TaskCompletionSource<RpcMessage> tcs, int timeoutMs, CancellationToken ct)
    {
        try
        {
            // Link the caller's token with our own timeout token so either one cancels the wait.
            // Task.WhenAny makes the "completed OR timed out" race explicit, and the linked
            // source is disposed once the wait is over.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The delay uses the linked token, so if the caller cancels, the delay ends early and
            // WhenAny returns it just like a timeout.
            var timeoutTask = Task.Delay(timeoutMs, timeoutCts.Token);

            if (await Task.WhenAny(tcs.Task, timeoutTask).ConfigureAwait(false) == timeoutTask)
            {
                // Timed out waiting for the response - or the caller cancelled us.
                ct.ThrowIfCancellationRequested();
                return new RpcMessage { Id = id, Error = RpcError.Timeout };
            }

            // The response arrived first - stop the timeout timer - and hand back the response.
            timeoutCts.Cancel();
            return await tcs.Task.ConfigureAwait(false);
        }
        finally
        {
            // Runs on reply, timeout, cancellation and fault alike, so no entry outlives its wait.
            _pending.TryRemove(id, out _);
        }
    }


    /// <summary>
    /// Opens and closes a separate connection to ensure we can still connect
    /// </summary>
    public bool Ping()
    {
        return PingAsync().GetAwaiter().GetResult();
    }

    public async Task<bool> PingAsync(CancellationToken ct = default)
    {        
        try
        {
            // Clone gives a separate transport, so the probe leaves this one's connection and
            // pending requests alone.
            var tr = Clone();
            if (!await tr.ConnectAsync(ct).ConfigureAwait(false)) return false;

            var result = tr.IsConnected();
            await tr.DisconnectAsync().ConfigureAwait(false);

            return result;
        }
        catch
        {
            // Any failure, including a thrown exception, reports false.
            return false;
        }
    }

    public DatabaseInfo? Info()
    {
        return InfoAsync().GetAwaiter().GetResult();
    }

    public async Task<DatabaseInfo?> InfoAsync(CancellationToken ct = default)
    {
        try
        {
            var tr = Clone();
            if (!await tr.ConnectAsync(ct).ConfigureAwait(false)) return null;

            // Sent through the clone, so the reply wait and the error mapping are the same as for
            // any other command.
            var result = await tr.SendAsync<RpcInfoCommand, RpcInfoParameters, RpcInfoResult>(
                new RpcInfoParameters(),
                ct).ConfigureAwait(false);
            
            var info = result.Info;
            await tr.DisconnectAsync().ConfigureAwait(false);

            return info;
        }
        catch
        {
            // Any failure, including an RpcException from the command, yields null.
            return null;
        }
    }

    /// <summary>
    /// Indicates a message received on the socket
    /// </summary>
    public event RpcTransportMessageEvent? OnMessage;

    protected void DoMessage(RpcMessage message)
    {
        OnMessage?.Invoke(this, new RpcTransportMessageArgs(_session, message));
    }
}
