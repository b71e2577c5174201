// Stand-in for GenHTTP's engine (package not served here): a server host on Kestrel that passes
// every request to the handler it was given and writes back the handler's response.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using GenHTTP.Api.Content;
using GenHTTP.Api.Infrastructure;
using GenHTTP.Api.Protocol;
using GenHTTP.Api.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Cookie = GenHTTP.Api.Protocol.Cookie;

namespace GenHTTP.Engine
{
    public static class Host
    {
        public static IServerHost Create() => new KestrelServerHost();
    }

    internal sealed class KestrelServerHost : IServerHost
    {
        private readonly List<(IPAddress Address, ushort Port, X509Certificate2? Certificate)> _endpoints = [];
        private IHandlerBuilder? _handler;
        private ushort _backlog = 512;
        private WebApplication? _app;

        /// <summary>Set by the default practices: responses are compressed for clients that accept it.</summary>
        internal bool Compression { get; set; }

        public IServerHost Handler(IHandlerBuilder handler)
        {
            _handler = handler;
            return this;
        }

        private bool _console;

        public IServerHost Console()
        {
            _console = true;
            return this;
        }

        public IServerHost Backlog(ushort backlog)
        {
            _backlog = backlog;
            return this;
        }

        public IServerHost Bind(IPAddress address, ushort port) => Bind(address, port, null);

        public IServerHost Port(ushort port) => Bind(IPAddress.Any, port);

        public IServerHost Bind(IPAddress address, ushort port, X509Certificate2? certificate)
        {
            _endpoints.Add((address, port, certificate));
            return this;
        }

        public IServerHost Start()
        {
            // The root handler has no parent.
            var handler = (_handler ?? throw new InvalidOperationException("No handler has been set")).Build(null!);
            handler.PrepareAsync().AsTask().GetAwaiter().GetResult();

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseSockets(options => options.Backlog = _backlog);
            builder.WebHost.ConfigureKestrel(options =>
            {
                foreach (var (address, port, certificate) in _endpoints)
                    options.Listen(address, port, listen =>
                    {
                        if (certificate != null)
                            listen.UseHttps(certificate);
                    });
            });
            if (Compression)
                builder.Services.AddResponseCompression();

            var app = builder.Build();
            if (Compression)
                app.UseResponseCompression();
            app.Run(context => HandleAsync(handler, context, _console));
            app.StartAsync().GetAwaiter().GetResult();
            _app = app;
            return this;
        }

        public IServerHost Stop()
        {
            _app?.StopAsync().GetAwaiter().GetResult();
            _app?.DisposeAsync().AsTask().GetAwaiter().GetResult();
            _app = null;
            return this;
        }

        private static async Task HandleAsync(IHandler handler, HttpContext context, bool console)
        {
            // Handlers read the body synchronously, which Kestrel forbids on its own stream.
            var body = new MemoryStream();
            await context.Request.Body.CopyToAsync(body);
            body.Position = 0;

            var request = new Request(context, body);
            var response = await handler.HandleAsync(request) ?? request.Respond().Status(ResponseStatus.NotFound).Build();

            context.Response.StatusCode = (int)response.Status;
            if (console)
                System.Console.WriteLine($"{context.Request.Method} {context.Request.Path} {(int)response.Status}");
            foreach (var (key, value) in response.Headers)
                context.Response.Headers[key] = value;
            foreach (var cookie in response.Cookies.Values)
                context.Response.Cookies.Append(cookie.Name, cookie.Value,
                    new CookieOptions { MaxAge = cookie.MaxAge is { } age ? TimeSpan.FromSeconds(age) : null });
            if (response.ContentType != null)
                context.Response.ContentType = response.ContentType.ToString();
            if (response.Content != null)
            {
                if (response.Content.Length is { } length)
                    context.Response.ContentLength = (long)length;
                if (!HttpMethods.IsHead(context.Request.Method))
                    await response.Content.WriteAsync(context.Response.Body, 81920);
            }
        }
    }

    internal sealed class Request(HttpContext context, Stream content) : IRequest
    {
        public FlexibleRequestMethod Method { get; } = new(context.Request.Method);

        public RoutingTarget Target { get; } = new(context.Request.Path.Value ?? "");

        public IReadOnlyDictionary<string, string> Query { get; } = context.Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

        public FlexibleContentType? ContentType { get; } = context.Request.ContentType is { } type ? new(type) : null;

        public IReadOnlyDictionary<string, Cookie> Cookies { get; } = context.Request.Cookies.ToDictionary(x => x.Key, x => new Cookie(x.Key, x.Value));

        public Stream? Content { get; } = content;

        public IClientConnection Client { get; } = new ClientConnection(context.Connection.RemoteIpAddress ?? IPAddress.None);

        public IResponseBuilder Respond() => new ResponseBuilder();
    }

    internal sealed record ClientConnection(IPAddress IPAddress) : IClientConnection;

    internal sealed class Response : IResponse
    {
        public ResponseStatus Status { get; set; } = ResponseStatus.OK;

        public Dictionary<string, string> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

        IReadOnlyDictionary<string, string> IResponse.Headers => Headers;

        public FlexibleContentType? ContentType { get; set; }

        public IResponseContent? Content { get; set; }

        public Dictionary<string, Cookie> Cookies { get; } = [];

        IReadOnlyDictionary<string, Cookie> IResponse.Cookies => Cookies;
    }

    internal sealed class ResponseBuilder : IResponseBuilder
    {
        private readonly Response _response = new();

        public IResponseBuilder Status(ResponseStatus status)
        {
            _response.Status = status;
            return this;
        }

        public IResponseBuilder Header(string key, string value)
        {
            _response.Headers[key] = value;
            return this;
        }

        public IResponseBuilder Type(FlexibleContentType contentType)
        {
            _response.ContentType = contentType;
            return this;
        }

        public IResponseBuilder Cookie(Cookie cookie)
        {
            _response.Cookies[cookie.Name] = cookie;
            return this;
        }

        public IResponseBuilder Content(IResponseContent content)
        {
            _response.Content = content;
            return this;
        }

        public IResponseBuilder Content(Stream stream, ulong? length, Func<ValueTask<ulong?>> checksumProvider)
            => Content(new StreamContent(stream, length));

        public IResponse Build() => _response;
    }

    internal sealed class StreamContent(Stream stream, ulong? length) : IResponseContent
    {
        public ulong? Length { get; } = length;

        public async ValueTask WriteAsync(Stream target, uint bufferSize)
        {
            if (stream.CanSeek)
                stream.Position = 0;
            await stream.CopyToAsync(target, (int)bufferSize);
            await stream.DisposeAsync();
        }
    }
}
