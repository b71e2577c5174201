using PropertyChanged;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObmeLor.Core;
using PrivaTor.DockPanels.Chat;
using Weave.AI;

namespace PrivaTor.Configuration.AI;

/// <summary>
/// The script assistant's chat panel.  Asks the LLM engine for a whole new module script, pulls
/// it out of the reply's <c>```csharp</c> block and hands it to the script editor.
///
/// <para>Engine and model choice are stored by <see cref="ChatEngineConfigWindow"/> and read
/// back through <see cref="ChatSettings"/>.</para>
/// </summary>
public partial class ScriptAssistantPanel : UserControl
{
	private readonly Func<string> _readScript;
	private readonly Action<string> _writeScript;
	private readonly CustomModuleAiSession _session;

	private CancellationTokenSource? _cts;
	private string? _scriptBeforeApply;
	private readonly ObservableCollection<TraceEntry> _trace = new();
	private readonly Dictionary<string, TraceEntry> _pendingCalls = new();

	private ChatSettings _settings = ChatSettings.Load();

	// The turn being shown right now and its blocks.  They are set while a turn streams and
	// cleared once it finishes.
	private StackPanel? _turnHost;
	private readonly List<UIElement> _turnBlocks = new();
	private TextBox? _liveText;
	private TextBlock? _turnLabel;

	/// <summary>
	/// How many tool calls the turn being shown made.  It decides the wording of the collapsed
	/// working steps under the reply - one tool call belongs in the singular.
	/// </summary>
	private int _turnToolCount;

	/// <summary>
	/// Token usage summed over every request, for the usage line in the tool-call header.
	/// </summary>
	private int _totalInputTokens;

	/// <summary>
	/// The output side of the token usage - see <see cref="_totalInputTokens"/>.
	/// </summary>
	private int _totalOutputTokens;

	private Button? _undoButton;

	public ScriptAssistantPanel(string section, DataModel dataModel, Func<string> readScript, Action<string> writeScript)
	{
		InitializeComponent();

		_readScript = readScript;
		_writeScript = writeScript;
		_session = new CustomModuleAiSession(section, dataModel);

		TraceList.ItemsSource = _trace;
		UpdateEngineLabel();
	}

	private void UpdateEngineLabel()
	{
		EngineLabel.Text = $"{_settings.Engine}  ·  {_settings.Model}";
	}

	private void Configure_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new ChatEngineConfigWindow(_settings) { Owner = Window.GetWindow(this) };
		if (dialog.ShowDialog() == true)
		{
			_settings = dialog.Result!;
			_settings.Save();
			UpdateEngineLabel();
		}
	}

	private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
	{
		InputWatermark.Visibility = string.IsNullOrEmpty(InputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
	}

	// Standard chat keys: Enter sends, Ctrl+Enter inserts a line break, Shift+Enter does nothing.
	private void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
		{
			return;
		}

		var control = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
		var shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
		if (control)
		{
			e.Handled = true;
			// Insert the break ourselves rather than letting the TextBox do it.
			var caret = InputBox.CaretIndex;
			// Text is rebuilt rather than using AcceptsReturn, so Enter alone can stay bound to
			// Send.
			InputBox.Text = (InputBox.Text ?? string.Empty).Insert(caret, Environment.NewLine);
			InputBox.CaretIndex = caret + Environment.NewLine.Length;

		}
		else if (!shift)
		{
			e.Handled = true;
			// Fire-and-forget: SendAsync reports its own errors into the transcript.
			_ = SendAsync();
		}
	}
	
	private void Send_Click(object sender, RoutedEventArgs e) => _ = SendAsync();

	private void Cancel_Click(object sender, RoutedEventArgs e) => _cts?.Cancel();

	private void Reset_Click(object sender, RoutedEventArgs e)
	{
		// Resetting while a request is running would fork the conversation mid-flight.
		if (_cts is not null)
		{
			// While busy, Reset acts as Cancel; the user presses it again once the request has
			// ended to actually clear.
			_cts.Cancel();
			return;
		}

		// Clears the conversation and transcript; the undo snapshot and token totals are left as
		// they are.
		_session.Reset();
		_trace.Clear();
		HistoryPanel.Children.Clear();
		_turnHost = null;
		_turnBlocks.Clear();
		_liveText = null;
		_undoButton = null;
		StatusLabel.Text = "Conversation reset.";
	}

	private void UndoApply_Click(object sender, RoutedEventArgs e)
	{
		if (_scriptBeforeApply is null)
		{
			return;
		}

		_writeScript(_scriptBeforeApply);
		// Cleared after use, so a second Undo does nothing until another reply is applied.
		_scriptBeforeApply = null;
		if (_undoButton is not null)
		{
			_undoButton.IsEnabled = false;
		}

		StatusLabel.Text = "Reverted to the previous script.";
	}

	// ---- the conversation -----------------------------------------------------------------

	/// <summary>
	/// Sends the prompt to the engine, streams the reply into the transcript and then applies the
	/// script it contains to the editor.  The exchange stays in the conversation either way, so
	/// the next prompt can build on it.
	/// </summary>
	private async Task SendAsync()
	{
		var prompt = InputBox.Text?.Trim();
		if (string.IsNullOrEmpty(prompt))
		{
			return;
		}

		// Guard before Clear, not after: Clear would otherwise wipe whatever was typed while
		// the panel was still busy.
		if (_cts is not null)
		{
			return;
		}

		InputBox.Clear();
		AppendUserBlock(prompt);
		_trace.Clear();
		_pendingCalls.Clear();

		_session.BeginTurn(prompt);

		ILlmEngine engine;
		try
		{
			// A build failure is shown as a turn of its own so the error sits under the prompt
			// that caused it.
			engine = ChatEngineFactory.Build(_settings, Window.GetWindow(this), null);
		}
		catch (Exception exception)
		{
			BeginAssistantTurn();
			AppendMarker("Failed to build engine: " + exception.Message, isError: true);
			EndAssistantTurn();
			return;
		}

		// The script as it stands now, sent with the question so the model sees the script it is
		// about to change.
		var currentScript = _readScript();

		_cts = new CancellationTokenSource();
		SetBusy(true);

		BeginAssistantTurn();
		var assistantText = new StringBuilder();

		try
		{
			// The engine is disposed when the stream ends, is cancelled or throws, before the
			// finally block runs.
			using (engine)
			{
				// Built off the UI thread; only the stream loop below touches the UI, and each
				// awaited event resumes on the dispatcher.
				var request = await Task.Run(() => _session.BuildRequest(currentScript));

				await foreach (var evt in engine.StreamCompletionAsync(request, _session.Tools, _cts.Token))
				{
					HandleStreamEvent(evt, assistantText);
				}
			}
		}
		catch (OperationCanceledException)
		{
			AppendMarker("cancelled", isError: false);
		}
		catch (Exception exception)
		{
			AppendMarker("Error: " + exception.Message, isError: true);
		}
		finally
		{
			EndAssistantTurn();

			var reply = assistantText.ToString();
			// The partial reply is recorded even when the stream was cancelled or threw, so the
			// session always closes the turn it opened with BeginTurn.
			_session.CompleteTurn(reply);

			_cts.Dispose();
			_cts = null;
			SetBusy(false);

			// Apply after the busy state and cancellation are cleared, and for a cancelled request
			// too.
			await ApplyScriptFromReply(reply);
		}
	}

	private void HandleStreamEvent(ChatStreamEvent evt, StringBuilder assistantText)
	{
		switch (evt)
		{
			case ChatTextDelta text:
				assistantText.Append(text.Text);
				AppendAssistantText(text.Text);
				break;

			case ChatToolCall call:
				StartTrace(call);
				break;

			case ChatToolResult result:
				FinishTrace(result);
				break;
			case ChatUsage usage:		
				_totalInputTokens += usage.InputTokens;
				_totalOutputTokens += usage.OutputTokens;
				UpdateUsageLabel();
				break;
		}
	}

	private void StartTrace(ChatToolCall call)
	{
		var entry = new TraceEntry
		{
			Tool = call.Name,
			Summary = call.Display(),
			Size = "...",
			Time = "...",
			Started = Stopwatch.StartNew()
		};

		_trace.Add(entry);
		// Keyed by call id; a second call with the same id replaces the pending entry, and its
		// result finishes only the newer row.
		_pendingCalls[call.Id] = entry;
		_turnToolCount++;

		// Surface the call in the transcript, not just the status bar, so the turn keeps a record
		// of what the model touched.
		AppendMarker(call.Name + ": " + entry.Summary, isError: false);
		StatusLabel.Text = call.Name + ": " + entry.Summary;
	}

	private void FinishTrace(ChatToolResult result)
	{
		// A result whose id was never started, or has already been finished, is ignored, so a
		// duplicate result cannot overwrite the timing.
		if (!_pendingCalls.TryGetValue(result.Id, out var entry))
		{
			return;
		}

		// Removed before use, so each id is finished at most once.
		_pendingCalls.Remove(result.Id);

		var text = DescribeResult(result);
		entry.Started.Stop();
		entry.Time = $"{entry.Started.ElapsedMilliseconds}ms";
		entry.Size = DescribeSize(text.Length);

		if (result.IsError)
		{
			// Without the marker here a failed call appears only as "[error]" in the trace list.
			entry.Summary += "  [error]";
			AppendMarker(result.Name + " failed: " + Shorten(text), isError: true);
		}

		RefreshTraceRow(entry);
	}

	private string DescribeResult(ChatToolResult result)
	{
		if (result.Result is null)
		{
			return string.Empty;
		}

		if (result.Result is string text)
		{
			return text;
		}

		try
		{
			// Non-string results are shown as JSON; if serialising throws, ToString is the
			// fallback so a result is never lost from the size column.
			return System.Text.Json.JsonSerializer.Serialize(result.Result);
		}
		catch (Exception)
		{
			return result.Result.ToString() ?? string.Empty;
		}
	}

	// Collapses a tool result to one short line for the transcript marker.
	private string Shorten(string text)
	{
		var flat = text.Replace("\r", " ").Replace("\n", " ").Trim();
		// Example: a 300-character result becomes its first 120 characters plus "...", with line
		// breaks turned into spaces first.
		return flat.Length <= 120 ? flat : flat.Substring(0, 120) + "...";
	}

	private string DescribeSize(int characters)
	{
		// Example: 3999 characters give 999 and show "~999"; 4000 give 1000 and show "~1.0k"; 6200
		// give 1550 and show "~1.6k".
		var approxTokens = characters / 4;  // rough English/code tokenisation rule of thumb
		if (approxTokens < 1000)
		{
			return $"~{approxTokens}";
		}

		return $"~{approxTokens / 1000.0:0.0}k";
	}

	// Shows the session's token usage beside the tool-call header.
	private void UpdateUsageLabel()
	{
		// Before any usage event arrives the header shows the plain title, not a zero count.
		if (_totalInputTokens == 0 && _totalOutputTokens == 0)
		{
			TraceHeader.Text = "Tool calls";
			return;
		}

		var total = _totalInputTokens + _totalOutputTokens;
		TraceHeader.Text = $"Tool calls   ·   session {FormatTokens(total)} ({FormatTokens(_totalInputTokens)} in / {FormatTokens(_totalOutputTokens)} out)";
	}

	// Same rule as DescribeSize, but tokens rather than characters - the usage line is about what a
	// turn cost, the Size column is about what a tool result weighs.
	private string FormatTokens(int tokens)
	{
		if (tokens < 1000)
		{
			return $"{tokens} tokens";
		}

		// Example: 1500 tokens show "1.5k tokens"; 999 show "999 tokens".
		return $"{tokens / 1000.0:0.0}k tokens";
	}

	private void RefreshTraceRow(TraceEntry entry)
	{
		// A row already dropped by a new turn's Clear is not found and is skipped.
		var index = _trace.IndexOf(entry);
		if (index < 0)
		{
			return;
		}

		// The rows raise no change notifications of their own; remove + insert redraws the row.
		_trace.RemoveAt(index);
		_trace.Insert(index, entry);
	}

	// ---- applying the reply ---------------------------------------------------------------

	/// <summary>
	/// Hands the last fenced <c>csharp</c> block of the reply to the script editor, after checking
	/// that it is a whole script and showing what changed.  The previous script is kept for undo.
	/// </summary>
	private async Task ApplyScriptFromReply(string reply)
	{
		if (string.IsNullOrEmpty(reply))
		{
			return;
		}

		var code = ExtractCodeBlock(reply);
		if (code is null)
		{
			StatusLabel.Text = "No code block in the reply - editor unchanged.";
			return;
		}

		// Read the editor now, not when the reply started streaming: the user may have edited by
		// hand while the request was running.
		var previous = _readScript();

		// A fragment would wipe the module down to a piece of it, so it is refused.
		if (!IsWholeScript(code, previous))
		{
			StatusLabel.Text = "Reply was a fragment, not a whole script - editor left unchanged.";
			return;
		}

		// One undo step is enough: only the latest script is kept.
		_scriptBeforeApply = previous;

		// Diffed off the UI thread, and drawn before the editor is written.
		var diff = await Task.Run(() => ScriptDiff.Compare(previous, code));

		ScriptDiff.CountChanges(diff, out var added, out var removed);

		if (added > 0 || removed > 0)
		{
			AppendDiffBlock(diff, added, removed);
		}
		
		StatusLabel.Text = "Applying to the editor...";
		
		// Yields at Render priority so the diff block and status text are drawn before the editor
		// write, which may take a while on a long script.
		await Dispatcher.Yield(DispatcherPriority.Render);

		_writeScript(code);

		// Zero changes is not an error, but it is worth saying so.
		if (added == 0 && removed == 0)
		{
			StatusLabel.Text = "Applied - the script is identical to what was already there.";
			return;
		}

		StatusLabel.Text = string.Empty;
	}

	/// <summary>
	/// True when the code looks like a whole module script rather than a fragment: it declares the
	/// Module class and, unless the editor was empty, is at least half as long as the script it
	/// replaces.
	/// </summary>
	private bool IsWholeScript(string code, string previous)
	{
		if (!Regex.IsMatch(code, @"\bclass\s+Module\b"))
		{
			return false;
		}

		// An empty editor legitimately receives its first body.
		if (string.IsNullOrWhiteSpace(previous))
		{
			return true;
		}

		// A source that lost more than half its length is taken for a fragment.
		return !(code.Length < previous.Length / 2);
	}

	/// <summary>
	/// The source of the reply's LAST fenced csharp block, or null when the reply has none.  A
	/// reply may carry several, and the last one is the one to keep.
	/// </summary>
	private string? ExtractCodeBlock(string reply)
	{
		// The fence tolerates trailing spaces/tabs after the language tag.
		const string pattern = @"```([^\s`]*)[ \t]*\r?\n(.*?)```";
		var blocks = Regex.Matches(reply, pattern, RegexOptions.Singleline)
			.Where(m => m.Groups[1].Value is "" or "csharp" or "cs" or "c#")
			.ToList();

		if (blocks.Count == 0)
		{
			return null;
		}

		return blocks[blocks.Count - 1].Groups[2].Value.TrimEnd();
	}

	/// <summary>
	/// The reply with every csharp block replaced by a short note, so the transcript does not show
	/// the script a second time below the diff block.  Fenced blocks of other languages are left
	/// as the model wrote them.
	/// </summary>
	private string StripCodeBlocks(string text)
	{
		const string pattern = @"```([^\s`]*)[ \t]*\r?\n.*?```";
		return Regex.Replace(text, pattern, m => m.Groups[1].Value is "" or "csharp" or "cs" or "c#" ? "[script - see the changes below]" : m.Value, RegexOptions.Singleline).Trim();
	}


	/// <summary>
	/// Renders the diff of the reply's script against the previous one as an expanded block in the
	/// transcript, condensed to 3 context lines around each change and capped in height with its
	/// own scrollbar.
	/// </summary>
	/// <param name="diff">The precomputed line diff of the previous vs. new script - see
	/// <see cref="ScriptDiff.Compare"/>.  Passed in, not computed here, because this method builds
	/// UI and so has to run on the dispatcher thread while the diff itself does not.</param>
	private void AppendDiffBlock(List<ScriptDiffLine> diff, int added, int removed)
	{
		// Three unchanged lines are kept around each change; the rest are dropped from the view.
		var condensed = ScriptDiff.Condense(diff, 3);

		var body = new StackPanel();
		foreach (var line in condensed)
		{
			body.Children.Add(BuildDiffLine(line));
		}

		var scroller = new ScrollViewer
		{
			Content = body,
			MaxHeight = 220,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto
		};
		
		var header = BuildDiffHeader(added, removed);

		var expander = new Expander
		{
			Header = header,
			IsExpanded = true,
			Content = scroller,
			Foreground = Brushes.DimGray,
			Margin = new Thickness(0, 4, 0, 6)
		};

		HistoryPanel.Children.Add(expander);
		HistoryScroller.ScrollToEnd();
	}
	
	private DockPanel BuildDiffHeader(int added, int removed)
	{
		// Only one previous script is kept, so the Undo of an earlier diff block is disabled:
		// clicking it would restore a snapshot that no longer exists.
		if (_undoButton is not null)
		{
			_undoButton.IsEnabled = false;
		}

		var undoButton = new Button()
		{
            Content = "Undo",
            Width = 60,
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(8, 0, 0, 0),
            Style = this.TryFindResource("DynamicGrid.RoundedButton") as Style,
		};
		undoButton.Click += UndoApply_Click;
		DockPanel.SetDock(undoButton, Dock.Right);
		
        var summary = new TextBlock()
		{
			Text =
                                                    $"Changes applied to the editor   ·   +{added} / -{removed}",
			VerticalAlignment = VerticalAlignment.Center,
		};
		
		var dockPanel = new DockPanel();
        dockPanel.Children.Add(undoButton);
        dockPanel.Children.Add(summary);               // remaining space
		
		// Remembered so the next diff block can disable this button.
		_undoButton = undoButton;

		return dockPanel;
	}
	
	private TextBlock BuildDiffLine(ScriptDiffLine line)
	{
		var sign = " ";
		var background = Brushes.Transparent;
		var foreground = Brushes.Gray;
		if (line.Kind == ScriptDiffKind.Added)
		{
			sign = "+";
			background = new SolidColorBrush(Color.FromRgb(0xDF, 0xF5, 0xDF));
			foreground = Brushes.DarkGreen;
		}
		else if (line.Kind == ScriptDiffKind.Removed)
		{
			sign = "-";
			background = new SolidColorBrush(Color.FromRgb(0xFA, 0xDE, 0xDE));
			foreground = Brushes.Firebrick;
		}

		return new TextBlock
		{
			Text = sign + " " + line.Text,
			FontFamily = new FontFamily("Consolas"),
			FontSize = 11,
			Background = background,
			Foreground = foreground,
			TextWrapping = System.Windows.TextWrapping.NoWrap
		};
	}

	private int CountLines(string text) => text.Split('\n').Length;

	// ---- transcript blocks ----------------------------------------------------------------

	private void SetBusy(bool busy)
	{
		// Cancel is the only button available while a request is running.
		SendButton.IsEnabled = !busy;
		ResetButton.IsEnabled = !busy;
		// Cancel is enabled only while _cts exists, which matches the busy window.
		CancelButton.IsEnabled = busy;
		StatusLabel.Text = busy ? "Thinking..." : string.Empty;
	}

	private void AppendUserBlock(string prompt)
	{
		var block = new TextBlock
		{
			Text = "You: " + prompt,
			FontWeight = FontWeights.Bold,
			TextWrapping = System.Windows.TextWrapping.Wrap,
			Margin = new Thickness(0, 6, 0, 2)
		};
		HistoryPanel.Children.Add(block);
		HistoryScroller.ScrollToEnd();
	}

	/// <summary>
	/// Starts a container for the turn being streamed: the "Assistant" label, then - in order - the
	/// prose segments, tool markers and (once the reply is complete) the collapsible tool-call
	/// breakdown, so nothing in the reply is ever drawn before the text that preceded it.
	/// </summary>
	private void BeginAssistantTurn()
	{
		var host = new StackPanel();
		HistoryPanel.Children.Add(host);

		var label = new TextBlock
		{
			Text = "Assistant",
			FontWeight = FontWeights.Bold,
			Foreground = Brushes.SteelBlue,
			Margin = new Thickness(0, 6, 0, 2)
		};
		host.Children.Add(label);

		_turnLabel = label;
		_turnHost = host;
		_turnBlocks.Clear();
		_liveText = null;
		_turnToolCount = 0;
	}

	private void AppendAssistantText(string text)
	{
		// Text arriving with no open turn is dropped rather than added to an old one.
		if (_turnHost is null)
		{
			return;
		}

		// A prose segment per run of text between tool calls, so these interleave with the same
		// turn's tool markers instead of merging above all of them.
		if (_liveText is null)
		{
			var liveText = new TextBox
			{
				IsReadOnly = true,
				AcceptsReturn = true,
				TextWrapping = System.Windows.TextWrapping.Wrap,
				BorderThickness = new Thickness(0),
				Background = Brushes.Transparent,
				FontFamily = new FontFamily("Consolas"),
				Margin = new Thickness(0, 2, 0, 2)
			};
			_turnHost.Children.Add(liveText);
			_turnBlocks.Add(liveText);
			_liveText = liveText;
		}

		// Consecutive deltas extend the same TextBox until a marker resets _liveText.
		_liveText.AppendText(text);
		
		HistoryScroller.ScrollToEnd();
	}

	private void AppendMarker(string text, bool isError)
	{
		if (_turnHost is null)
		{
			return;
		}

		var marker = new TextBlock
		{
			Text = "· " + text,
			TextWrapping = System.Windows.TextWrapping.Wrap,
			FontStyle = FontStyles.Italic,
			Foreground = isError ? Brushes.Firebrick : Brushes.SteelBlue,
			Margin = new Thickness(8, 2, 0, 2)
		};
		_turnHost.Children.Add(marker);

		_turnBlocks.Add(marker);
		// The next delta is prose again: extend a fresh block rather than the one just above this.
		_liveText = null;

		HistoryScroller.ScrollToEnd();
	}

	/// <summary>
	/// Finishes the turn's container: strips the code fence out of the reply's final prose
	/// segment, then - when the turn has more than one block - folds every block but that final
	/// segment under one collapsed "Working steps" line, keeping the final prose below it.
	///
	/// Called from SendAsync's finally block, so it runs on cancellation and error too.
	/// </summary>
	private void EndAssistantTurn()
	{
		// Fields are cleared before the null check so a later event cannot write into a finished
		// turn.
		var host = _turnHost;
		var label = _turnLabel;
		_turnHost = null;
		_liveText = null;
		_turnLabel = null;

		if (host is null)
		{
			return;
		}

		// Show the message itself, not the script it applied.
		var lastSegment = _turnBlocks.Count == 0 ? null : _turnBlocks[^1] as TextBox;
		if (lastSegment is not null)
		{
			// Only the final prose segment is stripped; code written in earlier segments stays as
			// streamed.
			lastSegment.Text = StripCodeBlocks(lastSegment.Text);
		}

		// With one block or none there is nothing to fold; the turn stays as streamed.
		if (_turnBlocks.Count <= 1)
		{
			return;
		}

		// Everything ahead of the final prose segment goes under the collapsed line.
		var proseBlockCount = lastSegment is not null ? _turnBlocks.Count - 1 : _turnBlocks.Count;
		var trailingMarkers = new List<UIElement>();
		for (var i = 0; i < proseBlockCount; i++)
		{
			trailingMarkers.Add(_turnBlocks[i]);
		}

		// The host is rebuilt from scratch so the label, the expander and the final prose end up
		// in that order.
		host.Children.Clear();
		if (label is not null)
		{
			host.Children.Add(label);
		}

		var stack = new StackPanel();
		foreach (var marker in trailingMarkers)
		{
			stack.Children.Add(marker);
		}

		// The count comes from StartTrace, so it counts tool calls only, not error or cancel
		// markers.
		var header = _turnToolCount == 1 ? "Working steps  ·  1 tool call" : $"Working steps  ·  {_turnToolCount} tool calls";

		var expander = new Expander
		{
			Header = header,
			IsExpanded = false,
			Content = stack,
			Foreground = Brushes.Gray,
			Margin = new Thickness(0, 2, 0, 2)
		};
		host.Children.Add(expander);

		// The final prose segment stays after the collapsed line.
		if (lastSegment is not null)
		{
			host.Children.Add(lastSegment);
		}
		_turnBlocks.Clear();
		HistoryScroller.ScrollToEnd();
	}

	private sealed class TraceEntry
	{
		public required string Tool { get; init; }
		public string Summary { get; set; } = string.Empty;
		public string Size { get; set; } = string.Empty;
		public string Time { get; set; } = string.Empty;

		public required Stopwatch Started { get; init; }
	}
}


