// Stand-in for the MYOB AccountRight API SDK's configuration, sign-in and error types (the SDK is
// not served here, and MYOB's service can't be reached from this build). Configuration and token
// holders keep what they are given; exchanging a sign-in code for tokens fails as an unreachable
// service does.
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace MYOB.AccountRight.SDK;

public interface IApiConfiguration
{
    string ClientId { get; }
    string ClientSecret { get; }
    string RedirectUrl { get; }
    string ApiBaseUrl { get; }
}

public class ApiConfiguration : IApiConfiguration
{
    public ApiConfiguration(string clientId, string clientSecret, string redirectUrl, string apiBaseUrl, bool isCloud)
    {
        ClientId = clientId;
        ClientSecret = clientSecret;
        RedirectUrl = redirectUrl;
        ApiBaseUrl = apiBaseUrl;
        IsCloud = isCloud;
    }

    public string ClientId { get; }
    public string ClientSecret { get; }
    public string RedirectUrl { get; }
    public string ApiBaseUrl { get; }
    public bool IsCloud { get; }
}

/// <summary>The tokens a sign-in code is exchanged for.</summary>
public class OAuthTokens
{
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
}

public interface IOAuthKeyService
{
    OAuthTokens? OAuthResponse { get; set; }
}

public class SimpleOAuthKeyService : IOAuthKeyService
{
    public OAuthTokens? OAuthResponse { get; set; }
}

public class OAuthService
{
    private readonly IApiConfiguration _configuration;

    public OAuthService(IApiConfiguration configuration)
    {
        _configuration = configuration;
    }

    public OAuthTokens GetTokens(string code) => throw ApiCommunicationException.Unreachable(_configuration.ApiBaseUrl);
}

/// <summary>One error the service reported for a request.</summary>
public class ApiError
{
    public string? Name { get; set; }
    public string? Message { get; set; }
    public string? AdditionalDetails { get; set; }
}

public class ApiCommunicationException : Exception
{
    public ApiCommunicationException(string message, Exception? innerException = null) : base(message, innerException)
    {
    }

    public IList<ApiError>? Errors { get; set; }

    internal static ApiCommunicationException Unreachable(string url) =>
        new($"MYOB's service at {url} cannot be reached from here.",
            new HttpRequestException($"No connection could be made to {url}."));
}

public class EntityValidationException : ApiCommunicationException
{
    public EntityValidationException(string message) : base(message)
    {
    }
}
