using System.Collections.Concurrent;

using ACMESharp.Authorizations;

using GenHTTP.Api.Content;
using GenHTTP.Api.Protocol;
using GenHTTP.Modules.IO;

namespace PRSServer
{
    /// <summary>
    /// Answers the CA's http-01 validation requests on port 80: each challenge added here is served
    /// at its resource path with its key authorisation; every other path is not found.
    /// </summary>
    public class CertificateHandler : IHandler
    {
        private readonly ConcurrentDictionary<string, Http01ChallengeValidationDetails> _challenges = new();

        public CertificateHandler(IHandler parent)
        {
            Parent = parent;
        }

        public IHandler Parent { get; }

        /// <summary>False when the same response is already served at that path.</summary>
        public bool AddChallengeHandling(IChallengeValidationDetails details)
        {
            if (details is not Http01ChallengeValidationDetails http)
                return false;
            var path = "/" + http.HttpResourcePath.TrimStart('/');
            if (_challenges.TryGetValue(path, out var existing) && existing.HttpResourceValue == http.HttpResourceValue)
                return false;
            _challenges[path] = http;
            return true;
        }

        public ValueTask PrepareAsync() => ValueTask.CompletedTask;

        public ValueTask<IResponse?> HandleAsync(IRequest request)
        {
            if (!_challenges.TryGetValue(request.Target.Path.ToString(), out var challenge))
                return new((IResponse?)null);
            return new(request.Respond()
                .Content(challenge.HttpResourceValue)
                .Header("Content-Type", challenge.HttpResourceContentType)
                .Build());
        }
    }
}
