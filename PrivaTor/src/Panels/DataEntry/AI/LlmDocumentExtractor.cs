using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.AI;
using ObmeLor.Core;
using PrivaTor.DockPanels.Chat;
using PrivaTor.Panels.DataEntry.AI.Prompts;
using ChatClientEngine = Weave.AI.ChatClientEngine;

namespace PrivaTor.Panels.DataEntry.AI;

/// <summary>
/// Reads documents and answers single prompts through the chat model the user chose for the AI
/// dock (<see cref="ChatSettings"/>).
/// </summary>
public class LlmDocumentExtractor
{
    private readonly IChatClient _client;

    public LlmDocumentExtractor(IChatClient client)
    {
        _client = client;
    }

    public static LlmDocumentExtractor Create() =>
        new(((ChatClientEngine)ChatEngineFactory.Build(ChatSettings.Load())).ChatClient);

    private static readonly Dictionary<string, string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = "application/pdf",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
    };

    /// <summary>Only PDFs and images can be sent to the model.</summary>
    public static bool IsExtractionSupported(string fileName) =>
        MediaTypes.ContainsKey(Path.GetExtension(fileName ?? ""));

    /// <summary>The tax codes the model may choose from, for the user message.</summary>
    public static string BuildTaxCodeContext(IEnumerable<TaxCodeInfo> taxCodes)
    {
        var codes = taxCodes.ToList();
        if (codes.Count == 0)
            return "No tax codes were provided.";
        var sb = new StringBuilder("Available tax codes:\n");
        foreach (var code in codes)
            sb.AppendLine($"- id: {code.Id}, code: {code.Code}, description: {code.Description}, rate: {code.Rate}%");
        return sb.ToString();
    }

    /// <summary>
    /// Sends one prompt and returns the model's text, or null when the model cannot be reached.
    /// </summary>
    public async Task<string?> CallAsync(string systemPrompt, string userMessage, CancellationToken ct = default)
    {
        try
        {
            var response = await _client.GetResponseAsync(
                [new ChatMessage(ChatRole.System, systemPrompt), new ChatMessage(ChatRole.User, userMessage)],
                cancellationToken: ct);
            return response.Text;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Send(LogType.Error, "", $"LlmDocumentExtractor.CallAsync failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Sends the document with the registered document types' prompt and reads the answer; any
    /// failure gives an "Unknown" result.
    /// </summary>
    public async Task<DocumentExtractionResult> ExtractAsync(byte[] data, string fileName, CancellationToken ct = default, string? taxCodeContext = null)
    {
        try
        {
            var user = new ChatMessage(ChatRole.User,
            [
                new TextContent($"{taxCodeContext}\n\nExtract the data from the attached document '{fileName}'."),
                new DataContent(data, MediaTypes[Path.GetExtension(fileName)])
            ]);
            var response = await _client.GetResponseAsync(
                [new ChatMessage(ChatRole.System, DocumentTypeRegistry.BuildSystemPrompt()), user],
                cancellationToken: ct);
            return Parse(response.Text);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Logger.Send(LogType.Error, "", $"LlmDocumentExtractor.ExtractAsync '{fileName}' failed: {ex.Message}");
            return new DocumentExtractionResult();
        }
    }

    /// <summary>
    /// Reads the "type" of the model's JSON answer and hands the answer to that type's prompt;
    /// an unregistered type or an unreadable answer gives an "Unknown" result.
    /// </summary>
    public static DocumentExtractionResult Parse(string raw)
    {
        var json = raw.Trim();
        if (json.StartsWith("```"))
            json = Regex.Replace(json, @"```[a-zA-Z]*\r?\n?", string.Empty).Trim();
        try
        {
            string? type;
            using (var document = JsonDocument.Parse(json))
            {
                type = document.RootElement.EnumerateObject()
                    .FirstOrDefault(x => string.Equals(x.Name, "type", StringComparison.OrdinalIgnoreCase)).Value
                    is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;
            }
            var prompt = DocumentTypeRegistry.All.FirstOrDefault(x => string.Equals(x.TypeName, type, StringComparison.OrdinalIgnoreCase));
            var result = prompt?.Deserialize(json);
            if (result == null)
                return new DocumentExtractionResult();
            result.Type = prompt!.TypeName;
            return result;
        }
        catch (JsonException ex)
        {
            Logger.Send(LogType.Error, "", $"LlmDocumentExtractor: unreadable answer: {ex.Message}\nRaw: {raw}");
            return new DocumentExtractionResult();
        }
    }
}
