/*
 * Lists selectable chat engines; OpenAI and Anthropic each appear twice, once as an API-key
 * variant.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;

namespace PrivaTor.DockPanels.Chat
{
    public enum ChatEngineKind
    {
        Ollama,
        OpenAIChatGpt,
        AnthropicClaude,
        OpenAIApiKey,
        AnthropicApiKey
    }    

    
}
