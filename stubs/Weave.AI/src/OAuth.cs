// Working replacement for Weave.AI (not served): the sign-in pieces the engine factory creates.
// The token store keeps tokens in a JSON file; the authenticator holds its settings only, since
// the sign-in engines it serves are a plain stand-in.
using System.Text.Json;

namespace Weave.AI.OAuth;

public interface ITokenStore
{
    string? Load(string provider);
    void Save(string provider, string token);
}

public interface IOAuth2Authenticator
{
}

/// <summary>Asks the user for the code a provider shows after signing in.</summary>
public interface ICodePromptHandler
{
    Task<string?> PromptForCodeAsync(string authorizationUrl, CancellationToken cancellationToken);
}

public class JsonTokenStore(string path) : ITokenStore
{
    private Dictionary<string, string> Read() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new() : new();

    public string? Load(string provider) => Read().GetValueOrDefault(provider);

    public void Save(string provider, string token)
    {
        var tokens = Read();
        tokens[provider] = token;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(tokens));
    }
}

public class LocalCallbackOAuth2Authenticator(HttpClient? httpClient, Action<string>? onOpenUrl) : IOAuth2Authenticator
{
}
