/*
 * Defines the engine kinds and the chat settings persisted as indented JSON in the user's
 * application data folder. Load does not throw: a missing file, a file that deserializes to null,
 * or an unreadable one yields defaults, and read errors are logged. Save creates the folder,
 * overwrites the file, and lets write errors propagate.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ObmeLor.Core;

namespace PrivaTor.DockPanels.Chat;

/// <summary>
/// Newtonsoft writes enums as numbers by default, so these explicit values are what saved files
/// hold; renumbering would change their meaning.
/// </summary>
public enum ChatEngineKind
{
    Ollama = 0,
    OpenAIChatGpt = 1,
    AnthropicClaude = 2,
    OpenAIApiKey = 3,
    AnthropicApiKey = 4,
}

public sealed class ChatSettings
{
    public ChatEngineKind Engine { get; set; } = ChatEngineKind.Ollama;
    public string         Model         { get; set; } = "qwen3-vl:30b";
    public string         OllamaBaseUrl { get; set; } = "http://localhost:11434";

    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PrivaTor",
            "ai-chat.json");

    public static ChatSettings Load()
    {
        try
        {
            var path = FilePath;
            if (!File.Exists(path))
            {
                return new ChatSettings();
            }
            return JsonConvert.DeserializeObject<ChatSettings>(File.ReadAllText(path)) ?? new ChatSettings();
        }
        catch
        {
            Logger.Send(LogType.Error, "", "ChatSettings Failed to Load");
            return new ChatSettings();
        }
    }

    public void Save()
    {
        var path = FilePath;
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));
    }
}
