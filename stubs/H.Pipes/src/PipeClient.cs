// Stand-in for H.Pipes' PipeClient<T> (package not served here): connects to a named pipe server,
// raises events for its messages and connects again after the server goes away.
using System.IO.Pipes;
using H.Formatters;
using H.Pipes.Args;

namespace H.Pipes;

public sealed class PipeClient<T> : IAsyncDisposable
{
    private readonly IFormatter _formatter;
    private readonly object _lock = new();
    private PipeConnection<T>? _connection;
    private Task? _connecting;
    private CancellationTokenSource _stop = new();

    public string PipeName { get; }

    public string ServerName { get; }

    public bool IsConnected => _connection?.IsConnected ?? false;

    public bool IsConnecting => _connecting is { IsCompleted: false };

    public event EventHandler<ConnectionEventArgs<T>>? Connected;
    public event EventHandler<ConnectionEventArgs<T>>? Disconnected;
    public event EventHandler<ConnectionMessageEventArgs<T>>? MessageReceived;
    public event EventHandler<ExceptionEventArgs>? ExceptionOccurred;

    public PipeClient(string pipeName, IFormatter formatter, string serverName = ".")
    {
        PipeName = pipeName;
        ServerName = serverName;
        _formatter = formatter;
    }

    /// <summary>Waits until the server accepts, however long it takes to appear, or until cancelled.</summary>
    public Task ConnectAsync(CancellationToken ct = default)
    {
        lock (_lock)
        {
            if (IsConnected)
                return Task.CompletedTask;
            if (!IsConnecting)
            {
                if (_stop.IsCancellationRequested)
                    _stop = new CancellationTokenSource();
                _connecting = DoConnectAsync(ct);
            }
            return _connecting!;
        }
    }

    private async Task DoConnectAsync(CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct, _stop.Token);
        var stream = new NamedPipeClientStream(ServerName, PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await stream.ConnectAsync(cts.Token).ConfigureAwait(false);
        }
        catch
        {
            await stream.DisposeAsync().ConfigureAwait(false);
            throw;
        }
        var connection = _connection = new PipeConnection<T>(stream, PipeName, _formatter);
        Raise(Connected, new ConnectionEventArgs<T>(connection));
        _ = Task.Run(() => ReadAsync(connection));
    }

    private async Task ReadAsync(PipeConnection<T> connection)
    {
        await connection.ReadAsync(message => MessageReceived?.Invoke(this, new ConnectionMessageEventArgs<T>(connection, message)), OnException);
        await connection.DisposeAsync();
        Raise(Disconnected, new ConnectionEventArgs<T>(connection));
        // Lost without DisconnectAsync: wait for the server to come back.
        if (!_stop.IsCancellationRequested)
            _ = ConnectAsync().ContinueWith(task => OnException(task.Exception!), TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// A message written while the client is still connecting goes out once the connection is made.
    /// </summary>
    public async Task WriteAsync(T? value, CancellationToken ct = default)
    {
        if (_connecting is { IsCompleted: false } connecting)
            await connecting.WaitAsync(ct).ConfigureAwait(false);
        if (_connection is not { IsConnected: true } connection)
            throw new InvalidOperationException($"Pipe '{PipeName}' is not connected");
        await connection.WriteAsync(value, ct).ConfigureAwait(false);
    }

    public async Task DisconnectAsync()
    {
        _stop.Cancel();
        if (_connection != null)
            await _connection.DisposeAsync().ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => new(DisconnectAsync());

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
