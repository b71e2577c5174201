// Working replacement for Weave.AI (not served): the engines, handed on to Microsoft.Extensions.AI.
// Every API-key or local engine speaks the OpenAI-compatible chat protocol through
// Microsoft.Extensions.AI.OpenAI; tools run through its function-invoking client. The two sign-in
// engines are a plain stand-in: the providers' sign-in services are not rebuilt, so they fail.
using System.ClientModel;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.AI;
using OpenAI;
using Weave.AI.OAuth;
using Weave.AI.Tools;
using AIChatMessage = Microsoft.Extensions.AI.ChatMessage;
using AIChatRole = Microsoft.Extensions.AI.ChatRole;

namespace Weave.AI;

/// <summary>An engine over any Microsoft.Extensions.AI chat client.</summary>
public class ChatClientEngine : ILlmEngine
{
    public ChatClientEngine(IChatClient chatClient)
    {
        ChatClient = chatClient;
    }

    public IChatClient ChatClient { get; }

    public async IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<LlmTool> tools,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = messages.Select(m => new AIChatMessage(
            m.Role switch { ChatRole.System => AIChatRole.System, ChatRole.Assistant => AIChatRole.Assistant, _ => AIChatRole.User },
            m.Text)).ToList();
        var byName = tools.ToDictionary(t => t.Name);
        var options = new ChatOptions { Tools = tools.Select(t => (AITool)new ToolFunction(t)).ToList() };
        using var client = new ChatClientBuilder(ChatClient).UseFunctionInvocation().Build();

        var names = new Dictionary<string, string>();
        await foreach (var update in client.GetStreamingResponseAsync(request, options, cancellationToken))
        {
            foreach (var content in update.Contents)
            {
                switch (content)
                {
                    case TextContent text when !string.IsNullOrEmpty(text.Text):
                        yield return new ChatTextDelta(text.Text);
                        break;
                    case FunctionCallContent call:
                        var args = JsonSerializer.SerializeToElement(call.Arguments ?? new Dictionary<string, object?>());
                        names[call.CallId] = call.Name;
                        byName.TryGetValue(call.Name, out var tool);
                        yield return new ChatToolCall(call.CallId, call.Name, args, tool?.Display?.Invoke(args));
                        break;
                    case FunctionResultContent result:
                        yield return new ChatToolResult(result.CallId, names.GetValueOrDefault(result.CallId, ""),
                            result.Exception?.Message ?? result.Result, result.Exception != null);
                        break;
                    case UsageContent usage:
                        yield return new ChatUsage((int)(usage.Details.InputTokenCount ?? 0), (int)(usage.Details.OutputTokenCount ?? 0));
                        break;
                }
            }
        }
    }

    public virtual Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

    public virtual void Dispose()
    {
        ChatClient.Dispose();
    }

    /// <summary>An LlmTool as a Microsoft.Extensions.AI function.</summary>
    private sealed class ToolFunction(LlmTool tool) : AIFunction
    {
        public override string Name => tool.Name;

        public override string Description => tool.Description;

        public override JsonElement JsonSchema => tool.JsonSchema;

        protected override async ValueTask<object?> InvokeCoreAsync(AIFunctionArguments arguments, CancellationToken cancellationToken) =>
            await tool.Handler(JsonSerializer.SerializeToElement(arguments.ToDictionary(x => x.Key, x => x.Value)));
    }
}

/// <summary>An engine on an OpenAI-compatible endpoint; the model list comes from its /models.</summary>
public class OpenAICompatibleEngine : ChatClientEngine
{
    private readonly Uri _endpoint;
    private readonly string _apiKey;
    private readonly HttpClient _http;

    public OpenAICompatibleEngine(Uri endpoint, string apiKey, string model, HttpClient? httpClient = null)
        : base(new OpenAIClient(new ApiKeyCredential(apiKey), new OpenAIClientOptions { Endpoint = endpoint })
            .GetChatClient(model).AsIChatClient())
    {
        _endpoint = endpoint;
        _apiKey = apiKey;
        _http = httpClient ?? new HttpClient();
    }

    protected virtual void Authorise(HttpRequestMessage request) =>
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);

    public override async Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_endpoint.ToString().TrimEnd('/') + "/models"));
        Authorise(request);
        using var response = await _http.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
        return json.RootElement.GetProperty("data").EnumerateArray()
            .Select(x => x.GetProperty("id").GetString() ?? "").Where(x => x != "").ToList();
    }
}

/// <summary>A local Ollama server, through its OpenAI-compatible /v1 endpoint.</summary>
public class OllamaEngine(string model, string baseUrl, HttpClient? httpClient)
    : OpenAICompatibleEngine(new Uri(baseUrl.TrimEnd('/') + "/v1"), "ollama", model, httpClient);

public class OpenAIApiKeyEngine(string apiKey, string model)
    : OpenAICompatibleEngine(new Uri("https://api.openai.com/v1"), apiKey, model);

public class AnthropicApiKeyEngine(string apiKey, string model)
    : OpenAICompatibleEngine(new Uri("https://api.anthropic.com/v1"), apiKey, model)
{
    protected override void Authorise(HttpRequestMessage request)
    {
        request.Headers.Add("x-api-key", apiKey);
        request.Headers.Add("anthropic-version", "2023-06-01");
    }
}

/// <summary>Plain stand-in: signing in with a ChatGPT plan is a provider service that is not rebuilt.</summary>
public class OpenAIChatGptEngine(IOAuth2Authenticator authenticator, ITokenStore tokenStore, string model)
    : ChatClientEngine(new SignInUnavailableChatClient("ChatGPT"));

/// <summary>Plain stand-in: signing in with a Claude plan is a provider service that is not rebuilt.</summary>
public class AnthropicClaudeEngine(ITokenStore tokenStore, ICodePromptHandler codePromptHandler, string model)
    : ChatClientEngine(new SignInUnavailableChatClient("Claude"));

internal sealed class SignInUnavailableChatClient(string provider) : IChatClient
{
    private InvalidOperationException Fail() => new($"Signing in with {provider} is not available.");

    public Task<ChatResponse> GetResponseAsync(IEnumerable<AIChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
        throw Fail();

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<AIChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
        throw Fail();

    public object? GetService(Type serviceType, object? serviceKey = null) => null;

    public void Dispose() { }
}
