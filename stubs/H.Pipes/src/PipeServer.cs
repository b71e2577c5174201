// Stand-in for H.Pipes' PipeServer<T> (package not served here): listens on a named pipe, takes any
// number of clients (one server stream each, a new listener after each connect) and raises events.
using System.Collections.Concurrent;
using System.IO.Pipes;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeServer<T> : IAsyncDisposable
{
    private readonly IFormatter _formatter;
    private readonly ConcurrentDictionary<PipeConnection<T>, bool> _clients = new();
    private CancellationTokenSource? _stop;
    private NamedPipeServerStream? _listener;

    internal PipeSecurity? PipeSecurity { get; set; }

    public string PipeName { get; }

    public ICollection<PipeConnection<T>> ConnectedClients => _clients.Keys;

    public event EventHandler<ConnectionEventArgs<T>>? ClientConnected;
    public event EventHandler<ConnectionEventArgs<T>>? ClientDisconnected;
    public event EventHandler<ConnectionMessageEventArgs<T>>? MessageReceived;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    public PipeServer(string pipeName, IFormatter formatter)
    {
        PipeName = pipeName;
        _formatter = formatter;
    }

    /// <summary>Completes once the pipe is listening; fails if the name is already in use.</summary>
    public async Task StartAsync()
    {
        _stop = new CancellationTokenSource();
        _listener = CreateListener();
        _ = ListenAsync(_stop.Token);
    }

    private NamedPipeServerStream CreateListener() => OperatingSystem.IsWindows() && PipeSecurity != null
        ? NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, PipeSecurity)
        : new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var stream = _listener!;
                await stream.WaitForConnectionAsync(ct).ConfigureAwait(false);
                // The next client waits on a fresh instance of the same pipe.
                _listener = CreateListener();
                var connection = new PipeConnection<T>(stream, PipeName, _formatter);
                _ = Task.Run(() => ServeAsync(connection));
            }
        }
        catch (Exception e)
        {
            // Stopping the server ends the wait with an exception that is not reported.
            if (!ct.IsCancellationRequested)
                OnException(e);
        }
    }

    private async Task ServeAsync(PipeConnection<T> connection)
    {
        _clients[connection] = true;
        Raise(ClientConnected, new ConnectionEventArgs<T>(connection));
        await connection.ReadAsync(message => MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(connection, message)), OnException);
        _clients.TryRemove(connection, out _);
        Raise(ClientDisconnected, new ConnectionEventArgs<T>(connection));
        await connection.DisposeAsync();
    }

    /// <summary>Sends the message to every connected client.</summary>
    public Task WriteAsync(T? value, CancellationToken ct = default) =>
        Task.WhenAll(_clients.Keys.Select(client => client.WriteAsync(value, ct)));

    public async Task StopAsync()
    {
        _stop?.Cancel();
        if (_listener != null)
            await _listener.DisposeAsync().ConfigureAwait(false);
        foreach (var client in _clients.Keys)
            await client.DisposeAsync().ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private void Raise<TArgs>(EventHandler<TArgs>? handler, TArgs args)
    {
        try
        {
            handler?.Invoke(this, args);
        }
        catch (Exception e)
        {
            OnException(e);
        }
    }

    private void OnException(Exception exception) => ExceptionOccurred?.Invoke(this, new ExceptionEventArgs(exception));
}
