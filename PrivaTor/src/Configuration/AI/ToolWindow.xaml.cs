using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Weave.AI.Tools;

namespace PrivaTor.Configuration.AI
{
    /// <summary>
    /// Test harness for the custom-module AI tools - prs_schema, prs_api,
    /// script_compile, prs_examples and obmelor_query. Pick a tool, pick a
    /// preset of test args (or type your own), run it and see the result.
    ///
    /// This is a throwaway tuning tool: the whole point is to let a model
    /// (or a human) iterate on each tool's output - payload size, example
    /// content, call-count targets - against live data.
    ///
    /// Presets live with the window, not in CustomModuleToolSet, so the
    /// production tool surface stays free of test scaffolding.
    /// </summary>
    public partial class ToolWindow : ThemableWindow
    {
        private readonly CustomModuleToolSet _toolSet;
        private readonly string _section;
        private readonly DataModel _dataModel;

        private readonly List<ToolEntry> _entries = new();

        public ToolWindow(string section, DataModel dataModel)
        {
            InitializeComponent();
            _section = section;
            _dataModel = dataModel;
            _toolSet = new CustomModuleToolSet(section, dataModel);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            BuildToolEntries();

            var modelName = _dataModel?.Name ?? "(none)";
            ContextText.Text = $"{_entries.Count} registered tools{System.Environment.NewLine}"
                + $"Section = {_section}, DataModel = {modelName}";

            ToolList.ItemsSource = _entries;
            if (_entries.Count > 0) ToolList.SelectedIndex = 0;
        }

        /// <summary>
        /// The window shows the same registered set the middleware would see,
        /// not a hard-coded list, so renaming or adding a tool is reflected
        /// here without touching the window.
        /// </summary>
        private void BuildToolEntries()
        {
            _entries.Clear();

            var modelName = _dataModel?.Name ?? "";
            // The same SearchExamples delegate, section and model name are passed as the live tool
            // set gets, so handlers here run against live data.
            var tools = ToolCatalog.All(_toolSet.SearchExamples, _section, modelName);
            foreach (var tool in tools)
            {
                _entries.Add(new ToolEntry
                {
                    Tool = tool,
                    Summary = BuildSummary(tool.Description),
                    Presets = ToolPresets.For(tool.Name),
                });
            }
        }

        /// <summary>
        /// Most tool descriptions are written for the model and run to several
        /// sentences; the tool list shows only the first one so the window
        /// proper has room for the full description.
        /// </summary>
        private string BuildSummary(string description)
        {
            // A position of zero or less, meaning no ". " or a description that starts with one,
            // leaves the text whole. A single-sentence description ending in "." with no following
            // space is also kept whole.
            var firstSentenceEnd = description.IndexOf(". ", System.StringComparison.Ordinal);
            if (firstSentenceEnd <= 0) return description;
            // The range keeps the full stop but drops the space after it.
            return description[..(firstSentenceEnd + 1)];
        }

        private ToolEntry SelectedEntry() => ToolList.SelectedItem as ToolEntry;

        private void ToolList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var entry = SelectedEntry();
            if (entry == null) return;

            SchemaText.Text = BuildSchemaText(entry.Tool);

            PresetCombo.ItemsSource = entry.Presets;
            // Selecting the first preset fires PresetCombo_SelectionChanged, which fills ArgsText.
            // A tool with no presets gets an empty JSON object instead, so text from the last tool
            // is not carried over.
            if (entry.Presets.Count > 0) PresetCombo.SelectedIndex = 0;
            else ArgsText.Text = "{\n}";

            ResultText.Text = "";
            StatusText.Text = "";
            DisplayText.Text = "";
        }

        /// <summary>
        /// Tool descriptions are written for the model, so the schema shown
        /// here adds a short human-readable preamble rather than replacing
        /// the JSON.
        /// </summary>
        private string BuildSchemaText(LlmTool tool)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            var schemaJson = JsonSerializer.Serialize(tool.JsonSchema, options);
            return tool.Description + System.Environment.NewLine
                + System.Environment.NewLine + schemaJson;
        }

        private void PresetCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (PresetCombo.SelectedItem is not ToolPreset preset) return;
            ArgsText.Text = preset.Args;
        }

        private async void RunButton_Click(object sender, RoutedEventArgs e)
        {
            var entry = SelectedEntry();
            if (entry == null)
            {
                MessageBox.Show("Select a tool first.");
                return;
            }

            // Parse on the UI thread - it's small and keeps the error message
            // simple - then hand a JsonElement to the (probably async) handler.
            // Not wrapped in `using`: JsonElement must outlive this scope since
            // the handler runs inside the try block below.
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(ArgsText.Text);
            }
            catch (JsonException ex)
            {
                StatusText.Text = "Invalid JSON";
                ResultText.Text = ex.Message;
                return;
            }

            // Reset compile state so Run is idempotent: repeated runs from this
            // window would otherwise use up script_compile's per-conversation
            // compile budget.
            ToolCatalog.CompileTool.BeginTurn();

            RunButton.IsEnabled = false;
            StatusText.Text = "Running...";
            ResultText.Text = "";
            DisplayText.Text = "";

            var timer = Stopwatch.StartNew();
            try
            {
                var args = document.RootElement;

                // Show what the transcript would render for this call, so a
                // model author can see the effect of changing response shape
                // or identifier fields without running a real conversation.
                DisplayText.Text = BuildDisplayPreview(entry.Tool, args);

                // The await returns to the UI thread, which is why the text boxes can be set
                // afterwards without dispatching.
                var result = await entry.Tool.Handler(args);
                timer.Stop();

                var serialized = JsonSerializer.Serialize(result,
                    new JsonSerializerOptions { WriteIndented = true });
                ResultText.Text = serialized;
                StatusText.Text = BuildStatus(timer.ElapsedMilliseconds, serialized);
            }
            catch (System.Exception ex)
            {
                timer.Stop();
                StatusText.Text = "Handler threw";
                // Full text, not a one-liner: this window is where a tool
                // author comes to debug, and a bare message with no location
                // tells them nothing.
                ResultText.Text = $"{ex.GetType().Name}: {ex.Message}\n\n{ex.StackTrace}";
            }
            finally
            {
                // The document is disposed only after the handler has finished with args.
                // RootElement is no longer valid once the document is disposed.
                document.Dispose();
                RunButton.IsEnabled = true;
            }
        }

        private string BuildDisplayPreview(LlmTool tool, JsonElement args)
        {
            if (tool.Display == null) return "";

            try
            {
                return "Display: " + tool.Display(args);
            }
            catch (System.Exception ex)
            {
                return "Display threw: " + ex.Message;
            }
        }

        private string BuildStatus(long elapsedMilliseconds, string resultJson)
        {
            // ~4 chars per token is the usual rough estimate; it's a sizing
            // aid for tool authors, not an exact tokenizer count.
            var charCount = resultJson.Length;
            // For example, 10,000 chars gives about 2,500 tokens. Integer division rounds down.
            var estimatedTokens = charCount / 4;
            // A result with no newline still counts as one line.
            var lineCount = resultJson.Split('\n').Length;
            return $"{elapsedMilliseconds} ms   |   {charCount:N0} chars (~{estimatedTokens:N0} tokens)   |   {lineCount:N0} lines";
        }

        /// <summary>A tool paired with its display name - the tool list binds to its Name.</summary>
        private class ToolEntry
        {
            /// <summary>
            /// Name is computed from Tool, so the list always shows the registered name.
            /// </summary>
            public required LlmTool Tool { get; init; }
            public string Name => Tool.Name;
            public required List<ToolPreset> Presets { get; init; }
            public string Summary { get; init; } = "";
        }
    }
}
