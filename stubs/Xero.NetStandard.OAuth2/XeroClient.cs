// Stand-in for Xero's .NET OAuth2 SDK (not served here, and Xero's service can't be reached from
// this build). The client builds the PKCE sign-in address from its configuration; exchanging the
// code for a token and listing the connected tenants fail with HttpRequestException, as an
// unreachable service does.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xero.NetStandard.OAuth2.Config;
using Xero.NetStandard.OAuth2.Models;
using Xero.NetStandard.OAuth2.Token;

namespace Xero.NetStandard.OAuth2.Config
{
    public class XeroConfiguration
    {
        public string? ClientId { get; set; }
        public Uri? CallbackUri { get; set; }
        public string? Scope { get; set; }
        public string? State { get; set; }
    }
}

namespace Xero.NetStandard.OAuth2.Token
{
    public interface IXeroToken
    {
        DateTime ExpiresAtUtc { get; }
    }
}

namespace Xero.NetStandard.OAuth2.Models
{
    /// <summary>One organisation the signed-in user has connected.</summary>
    public class Tenant
    {
        public Guid TenantId { get; set; }
    }
}

namespace Xero.NetStandard.OAuth2.Client
{
    public class XeroClient
    {
        private const string AuthorizeUrl = "https://login.xero.com/identity/connect/authorize";

        private readonly XeroConfiguration _configuration;

        public XeroClient(XeroConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// The sign-in address: client, callback, scope and state, with the SHA-256 challenge of
        /// the code verifier (base64url, no padding).
        /// </summary>
        public string BuildLoginUriPkce(string codeVerifier)
        {
            var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(codeVerifier)))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return $"{AuthorizeUrl}?response_type=code&client_id={Uri.EscapeDataString(_configuration.ClientId ?? "")}" +
                   $"&redirect_uri={Uri.EscapeDataString(_configuration.CallbackUri?.ToString() ?? "")}" +
                   $"&scope={Uri.EscapeDataString(_configuration.Scope ?? "")}&state={Uri.EscapeDataString(_configuration.State ?? "")}" +
                   $"&code_challenge={challenge}&code_challenge_method=S256";
        }

        public Task<IXeroToken> RequestAccessTokenPkceAsync(string code, string codeVerifier) =>
            Task.FromException<IXeroToken>(Unreachable());

        public Task<List<Tenant>> GetConnectionsAsync(IXeroToken token) =>
            Task.FromException<List<Tenant>>(Unreachable());

        private static HttpRequestException Unreachable() =>
            new("Xero's service cannot be reached from here.");
    }
}
