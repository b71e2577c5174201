// Stand-in for GenHTTP's modules (package not served here): string and file resources, the
// response content that sends a resource, and the host's default practices.
using GenHTTP.Api.Content.IO;
using GenHTTP.Api.Infrastructure;
using GenHTTP.Api.Protocol;

namespace GenHTTP.Modules.IO
{
    public static class ResponseBuilderExtensions
    {
        public static IResponseBuilder Content(this IResponseBuilder builder, IResource resource) =>
            builder.Content(new Streaming.ResourceContent(resource));

        public static IResponseBuilder Content(this IResponseBuilder builder, string content) =>
            builder.Content(Resource.FromString(content).Build());
    }

    public static class Resource
    {
        public static StringResourceBuilder FromString(string content) => new(content);
    }

    public sealed class StringResourceBuilder(string content)
    {
        public IResource Build() => new BytesResource(System.Text.Encoding.UTF8.GetBytes(content));
    }

    internal sealed class BytesResource(byte[] content) : IResource
    {
        public ulong? Length => (ulong)content.Length;

        public ValueTask<Stream> GetContentAsync() => new(new MemoryStream(content, false));
    }
}

namespace GenHTTP.Modules.IO.FileSystem
{
    /// <summary>Read from disk each time it is sent; name and content type are not used by this host.</summary>
    public sealed class FileResource(FileInfo file, string? name, FlexibleContentType? contentType) : IResource
    {
        public ulong? Length => (ulong)file.Length;

        public ValueTask<Stream> GetContentAsync() => new(file.OpenRead());
    }
}

namespace GenHTTP.Modules.IO.Streaming
{
    public sealed class ResourceContent(IResource resource) : IResponseContent
    {
        public ulong? Length => resource.Length;

        public async ValueTask WriteAsync(Stream target, uint bufferSize)
        {
            await using var content = await resource.GetContentAsync();
            await content.CopyToAsync(target, (int)bufferSize);
        }
    }
}

namespace GenHTTP.Modules.Practices
{
    public static class Extensions
    {
        /// <summary>The default practices of this host; the first switch (on when not given) compresses
        /// responses for clients that accept it, the others have no counterpart here.</summary>
        public static IServerHost Defaults(this IServerHost host, params bool[] practices)
        {
            ((Engine.KestrelServerHost)host).Compression = practices.Length == 0 || practices[0];
            return host;
        }
    }
}
