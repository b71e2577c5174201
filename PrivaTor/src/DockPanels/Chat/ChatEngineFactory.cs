/*
 * Turns a ChatSettings into a ready ILlmEngine, filling a default model, and for Ollama a default
 * URL, when the settings leave them blank. Both sign-in kinds share one token file under the
 * user's application data folder; the Claude sign-in also gets a WPF code prompt owned by the
 * given window. API-key kinds take the override or the stored key. An unknown kind, or an API-key
 * kind with no key available, throws InvalidOperationException.
 */
using System;
using System.Net.Http;
using System.Windows;
using Weave.AI;
using Weave.AI.OAuth;

namespace PrivaTor.DockPanels.Chat;

public static class ChatEngineFactory
{
    private static string TokenStorePath =>
        System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrivaTor",
            "ai-tokens.json");

    /// <param name="apiKeyOverride">
    /// Optional plaintext API key (used by the config window's Refresh-models flow when the user
    /// is mid-entry and the dock's currently-saved engine is something else). When null and the
    /// selected engine is an *ApiKey variant, the factory loads the key from <see cref="ApiKeyStore"/>.
    /// </param>
    public static ILlmEngine Build(ChatSettings settings, Window? owner = null, string? apiKeyOverride = null)
    {
        // Built on every call, though only the sign-in kinds use them.
        var tokenStore = new JsonTokenStore(TokenStorePath);
        var authenticator = new LocalCallbackOAuth2Authenticator(httpClient: null, onOpenUrl: null);

        return settings.Engine switch
        {
            ChatEngineKind.Ollama => new OllamaEngine(
                model: string.IsNullOrWhiteSpace(settings.Model) ? "qwen3-vl:30b" : settings.Model,
                baseUrl: string.IsNullOrWhiteSpace(settings.OllamaBaseUrl) ? "http://localhost:11434" : settings.OllamaBaseUrl,
                httpClient: null),

            ChatEngineKind.OpenAIChatGpt => new OpenAIChatGptEngine(
                authenticator: authenticator,
                tokenStore: tokenStore,
                model: string.IsNullOrWhiteSpace(settings.Model) ? "gpt-5.5" : settings.Model),

            ChatEngineKind.AnthropicClaude => new AnthropicClaudeEngine(
                tokenStore: tokenStore,
                codePromptHandler: new WpfCodePromptHandler(owner),
                model: string.IsNullOrWhiteSpace(settings.Model) ? "claude-sonnet-4-6" : settings.Model),

            ChatEngineKind.OpenAIApiKey => new OpenAIApiKeyEngine(
                apiKey: ResolveApiKey(apiKeyOverride, "openai", "OpenAI"),
                model: string.IsNullOrWhiteSpace(settings.Model) ? "gpt-5" : settings.Model),

            ChatEngineKind.AnthropicApiKey => new AnthropicApiKeyEngine(
                apiKey: ResolveApiKey(apiKeyOverride, "anthropic", "Anthropic"),
                model: string.IsNullOrWhiteSpace(settings.Model) ? "claude-sonnet-4-6" : settings.Model),

            _ => throw new InvalidOperationException($"Unknown engine: {settings.Engine}"),
        };
    }

    /// <summary>
    /// A whitespace-only override counts as absent and falls back to the store; with neither
    /// present, the thrown message directs the user to Configure.
    /// </summary>
    private static string ResolveApiKey(string? apiKeyOverride, string providerKey, string providerLabel)
    {
        if (!string.IsNullOrWhiteSpace(apiKeyOverride))
        {
            return apiKeyOverride!;
        }
        return ApiKeyStore.Load(providerKey)
               ?? throw new InvalidOperationException(
                   $"No {providerLabel} API key configured. Open Configure… and paste your key.");
    }
}
