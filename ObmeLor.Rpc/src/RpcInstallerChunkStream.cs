using System;
using System.IO;

namespace ObmeLor.Rpc
{
    /// <summary>
    /// A forward-only read stream over an installer that's paced on the client
    /// via repeated RPC calls.
    /// Reads consume the prefetched first chunk used to size the total, then
    /// fetch further chunks lazily until the server's full length is reached.
    /// </summary>
    internal sealed class RpcInstallerChunkStream : Stream
    {
        public const int ChunkSize = 1024 * 1024;

        private readonly Func<long, int, (byte[] Chunk, long TotalLength)> _fetch;

        private long _total;
        /// <summary>
        /// Counts bytes received from the server so far, including bytes still unread in _buffer;
        /// this is also the offset of the next request.
        /// </summary>
        private long _fetched;          // bytes pulled from decoded chunks (including buffered ones)
        private byte[] _buffer;
        private int _bufferPos;

        public RpcInstallerChunkStream(long total, byte[] firstChunk, Func<long, int, (byte[] Chunk, long TotalLength)> fetch)
        {
            _total = total;
            _buffer = firstChunk ?? Array.Empty<byte>();
            _fetch = fetch;
            _fetched = _buffer.Length;
        }

        /// <summary>
        /// Returns at most the rest of the current chunk per call, so callers must loop until 0.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            if (count <= 0)
                return 0;

            if (_bufferPos >= _buffer.Length)
            {
                // End of stream once everything announced has arrived; an empty chunk also ends it
                // early.
                if (_fetched >= _total)
                    return 0;
                var (chunk, total) = _fetch(_fetched, ChunkSize);
                // The total is refreshed from each response, so Length can change while reading.
                _total = total;
                if (chunk.Length == 0)
                    return 0;
                _buffer = chunk;
                _bufferPos = 0;
                _fetched += chunk.Length;
            }

            var toCopy = Math.Min(count, _buffer.Length - _bufferPos);
            Array.Copy(_buffer, _bufferPos, buffer, offset, toCopy);
            _bufferPos += toCopy;
            return toCopy;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _total;
        public override long Position
        {
            // Bytes received minus bytes still unread, e.g. 3 MiB received with 200 bytes unread
            // gives 3 MiB − 200.
            get => _fetched - (_buffer.Length - _bufferPos);
            set => throw new NotSupportedException();
        }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
