/*
 * Holds the settings for a generic web listener and serves a byte array as a GenHTTP resource.
 * WebListener passes its WebHandlerProperties straight to its base. ByteArrayResource answers
 * length, checksum and content requests from the array it was given.
 */
using GenHTTP.Api.Content;
using GenHTTP.Api.Content.IO;
using GenHTTP.Api.Protocol;
using GenHTTP.Modules.IO;
using ObmeLor.Core;
using ObmeLor.DynamicGrid;
using ObmeLor.Logging;
using ObmeLor.Server;
using PRSClasses;
using PRSServices;
using System.Runtime.ExceptionServices;

namespace PRSServer
{
    public class WebHandlerProperties
    {
        public int MaxFileSize { get; }
        public ulong LoginExpiry { get; }
        
        public WebHandlerProperties(int maxFileSize, ulong loginExpiry)
        {
            MaxFileSize = maxFileSize;
            LoginExpiry = loginExpiry;
        }
    }

    public class WebListener : Listener<WebHandler, WebHandlerProperties>
    {
        public WebListener(WebHandlerProperties properties) : base(properties)
        {
        }
    }

    public class ByteArrayResource : IResource
    {
        public ByteArrayResource(byte[] content, string name, FlexibleContentType contentType, DateTime? modified = null)
        {
            Content = content;
            // The checksum is computed once here, so CalculateChecksumAsync returns this stored
            // value without recomputing it.
            Checksum = (ulong)content.GetHashCode();
            Name = name;
            // A null content type falls back to application/octet-stream.
            ContentType = contentType ?? FlexibleContentType.Get(GenHTTP.Api.Protocol.ContentType.ApplicationOctetStream, null);
            Modified = modified;
        }

        public byte[] Content { get; }
        private ulong Checksum { get; }
        public string Name { get; }
        public DateTime? Modified { get; }
        public FlexibleContentType ContentType { get; }

        public ulong? Length => (ulong)Content.Length;

        public ValueTask<Stream> GetContentAsync()
        {
            // Each call creates a new read-only stream over the same array, so every reader starts
            // at position zero.
            return new ValueTask<Stream>(new MemoryStream(Content, false));
        }

        public ValueTask<ulong> CalculateChecksumAsync()
        {
            return new(Checksum);
        }

        public async ValueTask WriteAsync(Stream target, uint bufferSize)
        {
            // bufferSize is ignored, and the whole array is written in one call.
            await target.WriteAsync(Content.AsMemory());
        }
    }
}
