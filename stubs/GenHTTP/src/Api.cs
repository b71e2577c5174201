// Stand-in for GenHTTP's API (package not served here): handlers, requests, responses, routing and
// the server host, as the project's handlers call them; the host in Engine.cs serves them.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using GenHTTP.Api.Protocol;

namespace GenHTTP.Api.Content
{
    public interface IHandler
    {
        IHandler Parent { get; }

        ValueTask PrepareAsync();

        /// <summary>A null response is answered as not found.</summary>
        ValueTask<IResponse?> HandleAsync(IRequest request);
    }

    public interface IHandlerBuilder
    {
        IHandler Build(IHandler parent);
    }

    public interface IHandlerBuilder<out TBuilder> : IHandlerBuilder
        where TBuilder : IHandlerBuilder<TBuilder>
    {
        TBuilder Add(IConcernBuilder concern);
    }

    /// <summary>A handler that wraps the content handler made by contentFactory.</summary>
    public interface IConcernBuilder
    {
        IHandler Build(IHandler parent, Func<IHandler, IHandler> contentFactory);
    }

    public static class Concerns
    {
        /// <summary>
        /// The first concern is outermost; the handler made by factory sits inside the last one.
        /// </summary>
        public static IHandler Chain(IHandler parent, IEnumerable<IConcernBuilder> concerns, Func<IHandler, IHandler> factory)
        {
            var first = concerns.FirstOrDefault();
            return first == null
                ? factory(parent)
                : first.Build(parent, inner => Chain(inner, concerns.Skip(1), factory));
        }
    }

    public sealed class ContentElement
    {
    }
}

namespace GenHTTP.Api.Content.IO
{
    public interface IResource
    {
        ulong? Length { get; }

        ValueTask<Stream> GetContentAsync();
    }
}

namespace GenHTTP.Api.Protocol
{
    using GenHTTP.Api.Routing;

    public enum RequestMethod
    {
        Get,
        Head,
        Post,
        Put,
        Patch,
        Delete,
        Options,
        // GenHTTP's own upper-case names for the same methods.
        GET = Get,
        HEAD = Head,
        POST = Post
    }

    public sealed class FlexibleRequestMethod(string rawMethod)
    {
        public string RawMethod { get; } = rawMethod;

        /// <summary>Null for a method outside <see cref="RequestMethod"/>.</summary>
        public RequestMethod? KnownMethod { get; } = Enum.TryParse<RequestMethod>(rawMethod, true, out var method) ? method : null;
    }

    public enum ResponseStatus
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        MethodNotAllowed = 405,
        UnsupportedMediaType = 415,
        InternalServerError = 500
    }

    public enum ContentType
    {
        ApplicationJson,
        ApplicationOctetStream,
        ApplicationPdf,
        ImageJpg,
        ImagePng,
        TextHtml
    }

    public sealed class FlexibleContentType
    {
        private static readonly Dictionary<ContentType, string> RawTypes = new()
        {
            [ContentType.ApplicationJson] = "application/json",
            [ContentType.ApplicationOctetStream] = "application/octet-stream",
            [ContentType.ApplicationPdf] = "application/pdf",
            [ContentType.ImageJpg] = "image/jpg",
            [ContentType.ImagePng] = "image/png",
            [ContentType.TextHtml] = "text/html"
        };

        public FlexibleContentType(ContentType knownType, string? charset = null)
        {
            KnownType = knownType;
            RawType = RawTypes[knownType];
            Charset = charset;
        }

        /// <summary>A request's type, e.g. "application/json; charset=utf-8".</summary>
        public FlexibleContentType(string rawType)
        {
            var parts = rawType.Split(';', 2, StringSplitOptions.TrimEntries);
            RawType = parts[0];
            KnownType = RawTypes.Where(x => string.Equals(x.Value, parts[0], StringComparison.OrdinalIgnoreCase))
                .Select(x => (ContentType?)x.Key).FirstOrDefault();
            Charset = parts.Length > 1 && parts[1].StartsWith("charset=", StringComparison.OrdinalIgnoreCase) ? parts[1][8..] : null;
        }

        /// <summary>Null for a type outside <see cref="ContentType"/>.</summary>
        public ContentType? KnownType { get; }

        public string RawType { get; }

        public string? Charset { get; }

        public static FlexibleContentType Get(ContentType knownType, string? charset = null) => new(knownType, charset);

        public override string ToString() => RawType + (Charset == null ? "" : $"; charset={Charset}");
    }

    /// <summary>A cookie sent with a response; no max age keeps it for the browser session.</summary>
    public sealed class Cookie(string name, string value, ulong? maxAge = null)
    {
        public string Name { get; } = name;

        public string Value { get; } = value;

        public ulong? MaxAge { get; } = maxAge;
    }

    public interface IClientConnection
    {
        IPAddress IPAddress { get; }
    }

    public interface IRequest
    {
        FlexibleRequestMethod Method { get; }

        RoutingTarget Target { get; }

        IReadOnlyDictionary<string, string> Query { get; }

        IReadOnlyDictionary<string, Cookie> Cookies { get; }

        /// <summary>Null when the request names no type.</summary>
        FlexibleContentType? ContentType { get; }

        /// <summary>The request body, read in full before the handler runs.</summary>
        Stream? Content { get; }

        IClientConnection Client { get; }

        IResponseBuilder Respond();
    }

    public interface IResponseContent
    {
        ulong? Length { get; }

        ValueTask WriteAsync(Stream target, uint bufferSize);
    }

    public interface IResponse
    {
        ResponseStatus Status { get; }

        IReadOnlyDictionary<string, string> Headers { get; }

        FlexibleContentType? ContentType { get; }

        IResponseContent? Content { get; }

        IReadOnlyDictionary<string, Cookie> Cookies { get; }
    }

    public interface IResponseBuilder
    {
        IResponseBuilder Status(ResponseStatus status);

        IResponseBuilder Header(string key, string value);

        IResponseBuilder Type(FlexibleContentType contentType);

        IResponseBuilder Cookie(Cookie cookie);

        IResponseBuilder Content(IResponseContent content);

        /// <summary>
        /// The stream is sent from its start; the checksum (for caching) is not used by this host.
        /// </summary>
        IResponseBuilder Content(Stream stream, ulong? length, Func<ValueTask<ulong?>> checksumProvider);

        IResponse Build();
    }
}

namespace GenHTTP.Api.Routing
{
    public sealed class WebPathPart(string value)
    {
        public string Value { get; } = value;
    }

    /// <summary>A path as its segments; written as "/a/b".</summary>
    public sealed class WebPath(IReadOnlyList<WebPathPart> parts)
    {
        public IReadOnlyList<WebPathPart> Parts { get; } = parts;

        public override string ToString() => "/" + string.Join('/', Parts.Select(x => x.Value));
    }

    /// <summary>The request path split into segments, read one at a time.</summary>
    public sealed class RoutingTarget(string path)
    {
        private readonly WebPathPart[] _parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => new WebPathPart(Uri.UnescapeDataString(part))).ToArray();

        private int _index;

        public WebPath Path => new(_parts);

        /// <summary>Null once every segment has been passed.</summary>
        public WebPathPart? Current => _index < _parts.Length ? _parts[_index] : null;

        public void Advance() => _index++;

        /// <summary>The segments not yet passed.</summary>
        public WebPath GetRemaining() => new(_parts[Math.Min(_index, _parts.Length)..]);
    }
}

namespace GenHTTP.Api.Infrastructure
{
    using GenHTTP.Api.Content;

    public interface IServerHost
    {
        IServerHost Handler(IHandlerBuilder handler);

        /// <summary>Writes a line for each request to the console.</summary>
        IServerHost Console();

        IServerHost Backlog(ushort backlog);

        IServerHost Bind(IPAddress address, ushort port);

        /// <summary>Listens on every address on that port.</summary>
        IServerHost Port(ushort port);

        IServerHost Bind(IPAddress address, ushort port, X509Certificate2 certificate);

        /// <summary>Starts listening on every bound endpoint and returns at once.</summary>
        IServerHost Start();

        IServerHost Stop();
    }
}
