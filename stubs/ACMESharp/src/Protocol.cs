// Plain stand-in for ACMESharp's protocol client and resources (package not served here; an ACME
// certificate authority commands other machines and is not rebuilt). The resources hold what the
// certificate engine stores and reads; every request that would go to the CA throws
// HttpRequestException, as an unreachable server does. The account key is a real JWS signer.
using ACMESharp.Crypto.JOSE;
using ACMESharp.Crypto.JOSE.Impl;
using ACMESharp.Protocol.Resources;

namespace ACMESharp
{
    /// <summary>An error document returned by the CA.</summary>
    public class Problem
    {
        public string? Type { get; set; }

        public string? Detail { get; set; }
    }
}

namespace ACMESharp.Protocol.Resources
{
    public class ServiceDirectory
    {
        public string? NewNonce { get; set; }

        public string? NewAccount { get; set; }

        public string? NewOrder { get; set; }
    }

    public class Account
    {
        public string[]? Contact { get; set; }

        public string? Status { get; set; }
    }

    public class Order
    {
        public string? Status { get; set; }

        public string? Expires { get; set; }

        public string? NotAfter { get; set; }

        public Problem? Error { get; set; }

        public string[] Authorizations { get; set; } = [];

        public string? Finalize { get; set; }

        public string? Certificate { get; set; }
    }

    public class Challenge
    {
        public string? Type { get; set; }

        public string? Url { get; set; }

        public string? Token { get; set; }

        public string? Status { get; set; }

        public Problem? Error { get; set; }
    }

    public class Identifier
    {
        public string? Type { get; set; }

        public string? Value { get; set; }
    }

    public class Authorization
    {
        public Identifier? Identifier { get; set; }

        public string? Status { get; set; }

        public Challenge[] Challenges { get; set; } = [];
    }
}

namespace ACMESharp.Protocol
{
    public class AccountDetails
    {
        public string? Kid { get; set; }

        public Account? Payload { get; set; }
    }

    public class OrderDetails
    {
        public string? OrderUrl { get; set; }

        public Order Payload { get; set; } = new();
    }

    public class AcmeProtocolClient(Uri baseUri) : IDisposable
    {
        public ServiceDirectory? Directory { get; set; }

        public AccountDetails? Account { get; set; }

        /// <summary>The account key; a new ES256 key until one is imported.</summary>
        public IJwsTool Signer { get; } = NewSigner();

        private static IJwsTool NewSigner()
        {
            var signer = new ESJwsTool { HashSize = 256 };
            signer.Init();
            return signer;
        }

        private Task<T> Unreachable<T>() =>
            Task.FromException<T>(new HttpRequestException($"The ACME server {baseUri} cannot be reached from here"));

        public Task<ServiceDirectory> GetDirectoryAsync() => Unreachable<ServiceDirectory>();

        public Task<byte[]> GetTermsOfServiceAsync() => Unreachable<byte[]>();

        public Task GetNonceAsync() => Unreachable<bool>();

        public Task<AccountDetails> CreateAccountAsync(IEnumerable<string> contacts, bool termsOfServiceAgreed = false) => Unreachable<AccountDetails>();

        public Task<OrderDetails> CreateOrderAsync(IEnumerable<string>? dnsNames) => Unreachable<OrderDetails>();

        public Task<OrderDetails> GetOrderDetailsAsync(string? orderUrl, OrderDetails? existing = null) => Unreachable<OrderDetails>();

        public Task<Authorization> GetAuthorizationDetailsAsync(string authzUrl) => Unreachable<Authorization>();

        public Task<Authorization> DeactivateAuthorizationAsync(string authzUrl) => Unreachable<Authorization>();

        public Task<Challenge> AnswerChallengeAsync(string? challengeUrl) => Unreachable<Challenge>();

        public Task<OrderDetails> FinalizeOrderAsync(string? finalizeUrl, byte[] derEncodedCsr) => Unreachable<OrderDetails>();

        public Task<byte[]> GetOrderCertificateAsync(OrderDetails order) => Unreachable<byte[]>();

        public void Dispose()
        {
        }
    }
}
