// Stand-in for H.Pipes' PipeConnection<T> (package not served here): one connected pipe stream that
// carries messages as a 4-byte little-endian length followed by the formatter's bytes.
using System.Buffers.Binary;
using System.IO.Pipes;
using H.Formatters;

namespace H.Pipes;

public sealed class PipeConnection<T> : IAsyncDisposable
{
    private readonly PipeStream _stream;
    private readonly IFormatter _formatter;
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly CancellationTokenSource _closed = new();

    public string PipeName { get; }

    public bool IsConnected => !_closed.IsCancellationRequested && _stream.IsConnected;

    internal PipeConnection(PipeStream stream, string pipeName, IFormatter formatter)
    {
        _stream = stream;
        PipeName = pipeName;
        _formatter = formatter;
    }

    public async Task WriteAsync(T? value, CancellationToken ct = default)
    {
        var body = _formatter.Serialize(value);
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        // Writes from several threads must not interleave their frames.
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);
            await _stream.FlushAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>Reads messages until the other end closes or this connection is disposed.</summary>
    internal async Task ReadAsync(Action<T?> received, Action<Exception> failed)
    {
        var header = new byte[4];
        try
        {
            while (await ReadFrameAsync(header))
            {
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header)];
                if (!await ReadFrameAsync(body))
                    break;
                try
                {
                    received(_formatter.Deserialize<T>(body));
                }
                catch (Exception e)
                {
                    failed(e);
                }
            }
        }
        catch (Exception e)
        {
            // A broken or closed pipe just ends the connection.
            if (e is not (IOException or ObjectDisposedException or OperationCanceledException))
                failed(e);
        }
    }

    private async Task<bool> ReadFrameAsync(byte[] buffer) =>
        await _stream.ReadAtLeastAsync(buffer, buffer.Length, false, _closed.Token).ConfigureAwait(false) == buffer.Length;

    public async ValueTask DisposeAsync()
    {
        if (_closed.IsCancellationRequested)
            return;
        _closed.Cancel();
        await _stream.DisposeAsync().ConfigureAwait(false);
    }
}
