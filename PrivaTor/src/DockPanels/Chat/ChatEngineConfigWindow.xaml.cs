/*
 * Dialog that edits chat settings and, for the two API-key engine kinds, the stored key. Picking
 * an engine reloads that provider's saved key and shows only the fields that kind uses. Refresh
 * builds a temporary engine from the unsaved form to list models. OK builds a new ChatSettings
 * from the form, saves the key only if it changed, and sets DialogResult so the caller reads
 * Result. Cancel leaves Result as the object passed in.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrivaTor.DockPanels.Chat;

public partial class ChatEngineConfigWindow : Window
{
    /// <summary>
    /// Starts as the caller's object and is replaced by a fresh one only on OK.
    /// </summary>
    public ChatSettings Result { get; private set; }

    /// <summary>
    /// The key as last loaded for the selected engine; OK compares against it so an untouched box
    /// causes no save.
    /// </summary>
    private string _loadedApiKey = string.Empty;

    public ChatEngineConfigWindow(ChatSettings current)
    {
        InitializeComponent();
        Result          = current;
        EngineCombo.DisplayMemberPath = nameof(EngineOption.Label);
        EngineCombo.SelectedValuePath = nameof(EngineOption.Kind);
        EngineCombo.ItemsSource = EngineOptions;
        EngineCombo.SelectedValue = current.Engine;
        ModelCombo.Text   = current.Model ?? string.Empty;
        OllamaUrlBox.Text = current.OllamaBaseUrl ?? "http://localhost:11434";
        LoadApiKeyFor(current.Engine);
        UpdateVisibility(current.Engine);
    }

    private void LoadApiKeyFor(ChatEngineKind kind)
    {
        // Kinds with no provider key, and providers with nothing stored, both leave the box empty.
        _loadedApiKey = ApiKeyProviderKey(kind) is { } providerKey
            ? ApiKeyStore.Load(providerKey) ?? string.Empty
            : string.Empty;
        ApiKeyBox.Password = _loadedApiKey;
    }

    /// <summary>
    /// Maps only the two API-key kinds to store names; null tells every caller to skip key
    /// handling.
    /// </summary>
    private static string? ApiKeyProviderKey(ChatEngineKind kind) => kind switch
    {
        ChatEngineKind.OpenAIApiKey    => "openai",
        ChatEngineKind.AnthropicApiKey => "anthropic",
        _                              => null,
    };

    /// <summary>
    /// Switching engines reloads the box from the store, discarding any unsaved key typed for the
    /// previous kind.
    /// </summary>
    private void EngineCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (EngineCombo.SelectedValue is ChatEngineKind kind)
        {
            LoadApiKeyFor(kind);
            UpdateVisibility(kind);
        }
    }

    private const string PlanEngineWarning =
        "WARNING: this option uses your Pro/Max subscription by reusing the OAuth client registered " +
        "for the official CLI. It is not formally supported by the provider, may stop working " +
        "without notice, and using it on a paid account carries a real risk of the account " +
        "being flagged or suspended. Use the Developer API Key option instead unless you " +
        "understand and accept this risk.";

    /// <summary>
    /// Each known kind reveals one optional group: the URL for Ollama, the key for API-key kinds,
    /// the warning for the sign-in kinds.
    /// </summary>
    private void UpdateVisibility(ChatEngineKind kind)
    {
        var isOllama   = kind == ChatEngineKind.Ollama;
        var isPlan     = kind is ChatEngineKind.OpenAIChatGpt or ChatEngineKind.AnthropicClaude;
        var isApiKey   = kind is ChatEngineKind.OpenAIApiKey  or ChatEngineKind.AnthropicApiKey;

        OllamaUrlLabel.Visibility = isOllama   ? Visibility.Visible : Visibility.Collapsed;
        OllamaUrlBox.Visibility   = isOllama   ? Visibility.Visible : Visibility.Collapsed;
        ApiKeyLabel.Visibility    = isApiKey   ? Visibility.Visible : Visibility.Collapsed;
        ApiKeyBox.Visibility      = isApiKey   ? Visibility.Visible : Visibility.Collapsed;
        WarningPanel.Visibility   = isPlan     ? Visibility.Visible : Visibility.Collapsed;
        if (isPlan) WarningText.Text = PlanEngineWarning;

        HelpText.Text = kind switch
        {
            ChatEngineKind.Ollama           => "Connects to a local Ollama server. No authentication required.",
            ChatEngineKind.OpenAIChatGpt    => "Sign in with ChatGPT. The system browser will open the first time you send a message.",
            ChatEngineKind.AnthropicClaude  => "Sign in with Claude. The system browser will open and you'll be asked to paste a code.",
            ChatEngineKind.OpenAIApiKey     => "Uses your OpenAI developer API key. Stored encrypted (DPAPI) per Windows user.",
            ChatEngineKind.AnthropicApiKey  => "Uses your Anthropic developer API key. Stored encrypted (DPAPI) per Windows user.",
            _                               => string.Empty,
        };
    }

    private sealed record EngineOption(ChatEngineKind Kind, string Label);

    private static readonly EngineOption[] EngineOptions =
    [
        new(ChatEngineKind.Ollama,           "Ollama (local server)"),
        new(ChatEngineKind.OpenAIChatGpt,    "OpenAI — Sign in with ChatGPT"),
        new(ChatEngineKind.AnthropicClaude,  "Anthropic — Sign in with Claude"),
        new(ChatEngineKind.OpenAIApiKey,     "OpenAI — Developer API Key"),
        new(ChatEngineKind.AnthropicApiKey,  "Anthropic — Developer API Key"),
    ];

    /// <summary>
    /// An async void event handler; exceptions from building the engine and from the model query
    /// are caught and shown, and the window is disabled meanwhile.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (EngineCombo.SelectedValue is not ChatEngineKind kind)
        {
            return;
        }
        // A typed model is kept if not blank; otherwise the first listed model is used, or empty
        // when none come back.
        var typed = ModelCombo.Text;
        var tempSettings = BuildSettings();
        // Passes the unsaved key so listing works before OK stores it; an empty box makes the
        // factory fall back to the stored key.
        var apiKeyOverride = ApiKeyProviderKey(kind) is not null ? ApiKeyBox.Password : null;
        IsEnabled = false;
        try
        {
            var engine = ChatEngineFactory.Build(tempSettings, owner: this, apiKeyOverride: apiKeyOverride);
            // The query is cancelled after 15 seconds; whatever it throws then reaches the catch
            // and its message box.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));
            var models = await engine.GetAvailableModelsAsync(cts.Token);
            ModelCombo.ItemsSource = models;
            ModelCombo.Text = string.IsNullOrWhiteSpace(typed)
                ? (models.Count > 0 ? models[0] : string.Empty)
                : typed;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Failed to load models", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// With no engine selected it falls back to Ollama, and a blank URL gets the default local
    /// address. The model is trimmed and may end up empty, which makes the factory pick a default.
    /// </summary>
    private ChatSettings BuildSettings() => new()
    {
        Engine         = EngineCombo.SelectedValue is ChatEngineKind k ? k : ChatEngineKind.Ollama,
        Model          = ModelCombo.Text?.Trim() ?? string.Empty,
        OllamaBaseUrl  = string.IsNullOrWhiteSpace(OllamaUrlBox.Text)
            ? "http://localhost:11434"
            : OllamaUrlBox.Text.Trim(),
    };

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Result = BuildSettings();
        // Saves only for API-key kinds and only when the box differs from what was loaded, so an
        // unchanged empty box skips the store.
        if (ApiKeyProviderKey(Result.Engine) is { } providerKey
            && !string.Equals(ApiKeyBox.Password, _loadedApiKey, StringComparison.Ordinal))
        {
            try
            {
                ApiKeyStore.Save(providerKey, ApiKeyBox.Password);
            }
            catch (ApiKeyStoreUnreadableException ex)
            {
                MessageBox.Show(this, ex.Message, "Cannot save API key", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"Failed to save API key: {ex.Message}", "Cannot save API key",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
