// Working replacement for Weave.AI (not served): the chat messages, stream events and engine
// interface that PrivaTor's chat dock and script assistant use.
using System.Text.Json;

namespace Weave.AI;

public enum ChatRole
{
    System,
    User,
    Assistant
}

public class ChatMessage
{
    public ChatMessage(ChatRole role, string text)
    {
        Role = role;
        Text = text;
    }

    public ChatRole Role { get; }

    public string Text { get; }

    /// <summary>Marks the end of a stable prefix that a provider may cache between requests.</summary>
    public bool CacheBoundary { get; set; }
}

public abstract record ChatStreamEvent;

public record ChatTextDelta(string Text) : ChatStreamEvent;

public record ChatToolCall(string Id, string Name, JsonElement Arguments, string? DisplayText) : ChatStreamEvent
{
    /// <summary>The tool's own display of its arguments, or the arguments as JSON.</summary>
    public string Display() => DisplayText ?? Arguments.GetRawText();
}

public record ChatToolResult(string Id, string Name, object? Result, bool IsError) : ChatStreamEvent;

public record ChatUsage(int InputTokens, int OutputTokens) : ChatStreamEvent;

/// <summary>A chat model: streams a completion, calling the given tools as the model asks for them.</summary>
public interface ILlmEngine : IDisposable
{
    IAsyncEnumerable<ChatStreamEvent> StreamCompletionAsync(IReadOnlyList<ChatMessage> messages, IReadOnlyList<Tools.LlmTool> tools, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<string>> GetAvailableModelsAsync(CancellationToken cancellationToken = default);
}
