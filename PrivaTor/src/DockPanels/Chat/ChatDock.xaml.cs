/*
 * Runs a streaming chat panel. Typed text joins a running history, which is sent with the tool
 * list to an engine built from the current settings. The reply is written into the transcript as
 * it arrives. _history holds the whole conversation for every request. _cts marks a request in
 * flight, lets Cancel stop it, and makes SendAsync refuse to start a second send. Settings load
 * once at construction and are replaced and saved only when the configure dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Weave.AI;
using Weave.AI.Tools;

namespace PrivaTor.DockPanels.Chat;

public partial class ChatDock : UserControl, IDockPanel
{
    /// <summary>
    /// Sent whole on each request. A user turn is added before the engine is built, so it stays
    /// even if building fails and rides along with the next send.
    /// </summary>
    private readonly List<ChatMessage> _history = new();
    /// <summary>
    /// Non-null only while a reply streams; SendAsync treats it as the busy flag, and its finally
    /// block disposes and clears it.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Offered to the engine on every send; SetTools replaces the whole list, taking effect from
    /// the next request.
    /// </summary>
    private IReadOnlyList<LlmTool> _tools = new LlmTool[] { ObmeLorQueryTool.Create() };

    private ChatSettings _settings = ChatSettings.Load();

    public void Setup()
    {
    }

    public void Refresh()
    {
    }

    public void SetTools(IReadOnlyList<LlmTool> tools) => _tools = tools;

    public ChatDock()
    {
        InitializeComponent();
        UpdateEngineLabel();
    }

    private void UpdateEngineLabel()
    {
        EngineLabel.Text = $"{_settings.Engine}  ·  {_settings.Model}";
    }

    private void Configure_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new ChatEngineConfigWindow(_settings)
        {
            Owner = Window.GetWindow(this),
        };
        if (dlg.ShowDialog() == true)
        {
            _settings = dlg.Result;
            _settings.Save();
            UpdateEngineLabel();
        }
    }

    /// <summary>
    /// Enter alone sends and Ctrl+Enter inserts a line break at the caret by hand. Shift+Enter is
    /// left unhandled, so the text box processes it itself; Ctrl wins if both modifiers are held.
    /// </summary>
    private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
        var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
        if (ctrl)
        {
            e.Handled = true;
            var caret = InputBox.CaretIndex;
            // Example: text "ab" with the caret at 1 becomes "a\r\nb" and the caret moves to 3,
            // just past the inserted break.
            InputBox.Text = (InputBox.Text ?? string.Empty).Insert(caret, Environment.NewLine);
            InputBox.CaretIndex = caret + Environment.NewLine.Length;
            return;
        }
        if (!shift)
        {
            e.Handled = true;
            _ = SendAsync();
        }
    }

    private void Send_Click(object sender, RoutedEventArgs e) => _ = SendAsync();
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();
    /// <summary>
    /// ResetButton is disabled during a send, so history is not cleared while a reply is being
    /// appended.
    /// </summary>
    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        _history.Clear();
        HistoryBox.Clear();
        StatusLabel.Text = "Conversation reset.";
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        InputWatermark.Visibility = string.IsNullOrEmpty(InputBox.Text)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private async Task SendAsync()
    {
        var text = InputBox.Text?.Trim();
        // Blank input or a request already running does nothing and leaves the box as it was.
        if (string.IsNullOrEmpty(text) || _cts != null)
        {
            return;
        }

        InputBox.Clear();
        AppendLine($"You: {text}");
        AppendLine(string.Empty);
        _history.Add(new ChatMessage(ChatRole.User, text));

        ILlmEngine engine;
        try
        {
            // A build failure, such as a missing API key, is shown inline and returns before _cts
            // is set, so the controls stay enabled.
            engine = ChatEngineFactory.Build(_settings, Window.GetWindow(this));
        }
        catch (Exception ex)
        {
            AppendLine($"[Failed to build engine: {ex.Message}]");
            AppendLine(string.Empty);
            return;
        }

        _cts = new CancellationTokenSource();
        SendButton.IsEnabled = false;
        ResetButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusLabel.Text = "Thinking...";
        AppendNoNewline("Assistant: ");

        // Collects only text deltas, so tool calls and tool errors shown in the transcript never
        // enter the history.
        var assistantText = string.Empty;
        try
        {
            // Each send builds a fresh engine and disposes it when the stream ends or throws.
            using (engine)
            {
                await foreach (var evt in engine.StreamCompletionAsync(_history, _tools, _cts.Token))
                {
                    switch (evt)
                    {
                        case ChatTextDelta delta:
                            assistantText += delta.Text;
                            AppendNoNewline(delta.Text);
                            break;
                        case ChatToolCall call:
                            AppendLine($"\n[tool call: {call.Name}({call.Display()})]");
                            break;
                        // Successful tool results and other event types are not displayed.
                        case ChatToolResult toolResult when toolResult.IsError:
                            AppendLine($"[tool error: {toolResult.Result}]");
                            break;
                    }
                }
            }
            AppendLine(string.Empty);
            AppendLine(string.Empty);
        }
        catch (OperationCanceledException)
        {
            AppendLine(" [cancelled]");
            AppendLine(string.Empty);
        }
        catch (Exception ex)
        {
            AppendLine($"\n[Error: {ex.Message}]");
            AppendLine(string.Empty);
        }
        finally
        {
            // After a cancel or error, any partial reply that arrived is still kept as an
            // assistant turn.
            if (!string.IsNullOrEmpty(assistantText))
            {
                _history.Add(new ChatMessage(ChatRole.Assistant, assistantText));
            }
            _cts.Dispose();
            _cts = null;
            SendButton.IsEnabled = true;
            ResetButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            StatusLabel.Text = string.Empty;
        }
    }

    private void AppendLine(string text)
    {
        HistoryBox.AppendText(text + Environment.NewLine);
        HistoryBox.ScrollToEnd();
    }

    private void AppendNoNewline(string text)
    {
        HistoryBox.AppendText(text);
        HistoryBox.ScrollToEnd();
    }
}
