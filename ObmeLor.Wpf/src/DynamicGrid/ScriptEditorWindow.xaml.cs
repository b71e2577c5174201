/*
 * Edits script text in a WPF window that has a code editor, a toolbar of self-enabling buttons, an
 * error list, optional snippet lists, an optional tool action and a toggled side panel. For C# and
 * VB.NET the window sets a ScriptDocument as the editor's data context on load and initializes the
 * Roslyn editor against the shared host, and compile and run both go through that document. Other
 * languages only get their text and a highlighting definition. A half-second dispatcher timer
 * refreshes the clipboard and undo buttons and wraps the editor's completion provider once one
 * exists. The unsaved flag drives the title asterisk and the close prompt. Saving either raises
 * OnSave or closes the window with a true dialog result, and the remaining types describe custom
 * buttons and a help-link model.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using RoslynPad.Editor;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;
using ICSharpCode.AvalonEdit;
using RoslynPad.Roslyn;
using Syncfusion.Data.Extensions;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Microsoft.CodeAnalysis;
using ObmeLor.Core;
using ObmeLor.Scripting;
using ObmeLor.Wpf;
using ObmeLor.WPF;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ObmeLor.DynamicGrid
{
    public partial class ScriptEditorWindow : ThemableWindow
    {
        /// <summary>
        /// Shared by every window; the static constructor attaches Ctrl+S once, and each window's
        /// binding decides through SaveCommandBinding_CanExecute whether it can run.
        /// </summary>
        public static RoutedCommand SaveCommand = new RoutedCommand();
        private string _editorTitle = "ScriptEditor";

        /// <summary>
        /// The setter calls UpdateTitle, so a renamed editor keeps its unsaved asterisk.
        /// </summary>
        public string EditorTitle
        {
            get { return _editorTitle; }
            set { _editorTitle = value; UpdateTitle(); }
        }

        static ScriptEditorWindow()
        {

            SaveCommand.InputGestures.Add(new KeyGesture(Key.S, ModifierKeys.Control));

        }
        
        private bool _bChanged = false;
        private Action _toolWindow;

        /// <summary>
        /// A non-null action shows ToolButton and a null one collapses it; this touches a named
        /// control, so it only works once InitializeComponent has run.
        /// </summary>
        public Action ToolWindow
        {
            get => _toolWindow;
            set
            {
                _toolWindow = value;
                ToolButton.Visibility = _toolWindow != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// When set, the editor shows a button in the toolbar that opens
        /// (or closes, on second click) a docked panel to the right of the
        /// editor with arbitrary content. The factory is invoked lazily on
        /// first open and the resulting element is cached – reopening reuses
        /// the same WPF element, so child view-models stay alive across toggles
        /// and no re-evaluation happens.
        ///
        /// Set to null (or leave at default) to hide the button entirely.
        /// </summary>
        public Func<FrameworkElement> AiPanel
        {
            get => _aiPanel;
            set
            {
                _aiPanel = value;
                AiButton.Visibility = value != null ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Width used when the panel is reopened; it starts at 380 and is replaced by the last
        /// laid-out width each time the panel closes.
        /// </summary>
        private double _aiPanelWidth = 380;
        private Func<FrameworkElement> _aiPanel;
        /// <summary>
        /// Once built, this element is kept for the window's lifetime, so assigning a new AiPanel
        /// factory after the first open does not change the shown content.
        /// </summary>
        private FrameworkElement _aiPanelContent;
        private RoslynHost _host;
        /// <summary>
        /// Stays null until Timer_Tick finds a completion provider on the editor, so Ctrl+Space
        /// before then only gets the editor's default behaviour.
        /// </summary>
        private ManualOnlyCompletionProvider _manual;
        /// <summary>
        /// Initial text from the constructor, used when loading; later edits are read through
        /// Script, not from here.
        /// </summary>
        private readonly string _script = "";

        private readonly SyntaxLanguage _language;

        /// <summary>
        /// Each pair maps true to the full image and false to a faded copy; CheckButton picks one
        /// by the button's new enabled state.
        /// </summary>
        private readonly Dictionary<bool, Image> compile = SetupImage(Lucide.check_circle);
        private readonly Dictionary<bool, Image> copy = SetupImage(Lucide.copy);
        private readonly Dictionary<bool, Image> cut = SetupImage(Lucide.scissors);
        private readonly Dictionary<bool, Image> paste = SetupImage(Lucide.clipboard_paste);
        private readonly Dictionary<bool, Image> print = SetupImage(Lucide.printer);
        private readonly Dictionary<bool, Image> redo = SetupImage(Lucide.redo);
        private readonly Dictionary<bool, Image> run = SetupImage(Lucide.play);
        private readonly Dictionary<bool, Image> save = SetupImage(Lucide.save);
        private readonly Dictionary<bool, Image> undo = SetupImage(Lucide.undo);

        /// <summary>
        /// The host is initialized at most once across windows; a failure is reported in a message
        /// box and construction still continues.
        /// </summary>
        public ScriptEditorWindow(string script, SyntaxLanguage language = SyntaxLanguage.CSharp, string scriptTitle = "ScriptEditor")
        {
            _language = language;
            _script = script;
            EditorTitle = scriptTitle; // Trigger the property setter to update the title
            InitializeComponent();

            if (language == SyntaxLanguage.CSharp || language == SyntaxLanguage.VBNet)
            {
                try
                {
                    if (ScriptDocument.Host == null)
                    {
                        ScriptDocument.Initialize();
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Unable to initialize Script Editor!\nPlease try again.\n\n" + ex.Message);
                }
            }

            // VB.NET is highlighted with the XML definition, and every language not listed, C#
            // included, gets the C# definition.
            Editor.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition
                (
                 language switch
                 {
                     SyntaxLanguage.HTML => "HTML",
                     SyntaxLanguage.VBNet => "XML",
                     SyntaxLanguage.CSS => "CSS",
                     _ => "C#"
                 }
                );
            
            // Ctrl+Space lets the completion wrapper show completion one time, since the wrapper
            // otherwise suppresses automatic triggers.
            Editor.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Space && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    _manual?.AllowNextCompletionOnce();
                }
            };
            
            Editor.TextArea.TextEntering += TextArea_TextEntering;

            // Starting states: Save and Print enabled, Compile only for Roslyn languages, Run
            // disabled until a compile succeeds; the clipboard and undo buttons are corrected by
            // the timer.
            CheckButton(SaveButton, true, save);
            CheckButton(CopyButton, false, copy);
            CheckButton(CutButton, false, cut);
            CheckButton(PasteButton, false, paste);
            CheckButton(UndoButton, false, undo);
            CheckButton(RedoButton, false, redo);
            CheckButton(PrintButton, true, print);
            CheckButton(CompileButton, language == SyntaxLanguage.CSharp || language == SyntaxLanguage.VBNet , compile);
            CheckButton(RunButton, false, run);

            // Polls every 500 ms instead of tracking selection and clipboard events; stopping it
            // on Closed ends the ticks once the window is gone.
            var timer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += Timer_Tick;
            timer.Start();
            Closed += (s, e) => timer.Stop();

            // Setup may have set the flag, so it is cleared at the end to open with a clean title.
            bChanged = false;
        }

        /// <summary>
        /// The setter marks the script changed even when the value equals the current text.
        /// </summary>
        public string Script
        {
            get { return new string(Editor.Text); }
            set
            {
                Editor.Text = value;
                bChanged = true;
            }
        }

        private Dictionary<string, string[]> _snippets = new();

        /// <summary>
        /// A non-empty dictionary shows the panel, lists its keys as sections and selects the first
        /// one; null or empty collapses the panel.
        /// </summary>
        public Dictionary<string, string[]> Snippets
        {
            get { return _snippets; }
            set
            {
                _snippets = value;
                if (_snippets is not null && _snippets.Any())
                {
                    SnippetPanel.Visibility = Visibility.Visible;
                    SnippetSection.ItemsSource = _snippets.Keys;
                    SnippetSection.SelectedValue = _snippets.Keys.First();
                }
                else
                    SnippetPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Every write refreshes the title.
        /// </summary>
        private bool bChanged
        {
            get { return _bChanged; }
            set
            {
                _bChanged = value;
                UpdateTitle();
            }
        }

        /// <summary>
        /// Both images are capped at 32 pixels; the false entry is the source faded to half
        /// opacity.
        /// </summary>
        private static Dictionary<bool, Image> SetupImage(ImageSource image)
        {
            return new()
            {
                {
                    true, new Image()
                    {
                        Source = image, 
                        MaxHeight = 32, 
                        MaxWidth = 32
                    }
                },
                {
                    false, new Image()
                    {
                        Source = image.Fade(0.5f), 
                        MaxHeight = 32, 
                        MaxWidth = 32
                    }
                },
            };
        }

        private EventHandler _onSave;
        private EventHandler _onCompile;

        /// <summary>
        /// With no handlers Save closes the window, so the tooltip reads "Save &amp; Close" once
        /// the last handler is removed and "Save" while any is attached.
        /// </summary>
        public event EventHandler OnSave
        {
            add
            {
                _onSave += value;
                SaveButton.ToolTip = "Save";
            }
            remove
            {
                _onSave -= value;
                if (_onSave == null)
                {
                    SaveButton.ToolTip = "Save & Close";
                }
            }
        }

        /// <summary>
        /// Adding a handler enables Compile even for languages without Roslyn support, and removing
        /// it does not disable the button again.
        /// </summary>
        public event EventHandler OnCompile
        {
            add
            {
                _onCompile += value;
                CheckButton(CompileButton, true, compile);
            }
            remove { _onCompile -= value; }
        }

        /// <summary>
        /// Always makes the button visible, then swaps Content only when IsEnabled actually flips.
        /// For example, Copy becomes enabled with its full image when text is selected and reverts
        /// to the faded image on the first tick after the selection clears.
        /// </summary>
        private void CheckButton(Button button, bool condition, Dictionary<bool, Image> images)
        {
            if (button.Visibility != Visibility.Visible)
                button.Visibility = Visibility.Visible;
            if (condition != button.IsEnabled)
            {
                button.IsEnabled = condition;
                button.Content = images[condition];
            }
        }

        /// <summary>
        /// For example, a title of "ScriptEditor" with unsaved edits shows "ScriptEditor*".
        /// </summary>
        private void UpdateTitle()
        {
            if (bChanged)
                Title = _editorTitle + "*";
            else
                Title = _editorTitle;
        }

        #region Public Methods

        /// <summary>
        /// Returns the window so calls chain, for example ClearErrors().AddError(...) from an
        /// OnCompile handler.
        /// </summary>
        public ScriptEditorWindow ClearErrors()
        {
            Errors.Items.Clear();
            return this;
        }

        public ScriptEditorWindow AddError(string error)
        {
            Errors.Items.Add(error);
            return this;
        }

        /// <summary>
        /// The flag is cleared first so Window_Closing does not prompt. Without handlers it sets
        /// DialogResult, which WPF only allows on a window opened with ShowDialog.
        /// </summary>
        public void Save()
        {
            bChanged = false;
            if (_onSave != null)
                _onSave(this, EventArgs.Empty);
            else
            {
                DialogResult = true;
                Close();
            }
        }

        #endregion

        #region EventHandlers
        
        /// <summary>
        /// Text that is exactly a carriage return is marked handled and never inserted; all other
        /// typed text passes through.
        /// </summary>
        private void TextArea_TextEntering(object sender, TextCompositionEventArgs e)
        {
            if (string.Equals(e.Text, "\r"))
            {
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Roslyn languages get the ScriptDocument that Roslyn_Loaded, compile and run cast back
        /// from DataContext. Other languages get plain text, and the flag is cleared because
        /// setting Editor.Text can mark the script changed.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_language == SyntaxLanguage.CSharp || _language == SyntaxLanguage.VBNet)
            {
                Editor.DataContext = new ScriptDocument(_script);
            }
            else
            {
                Editor.Text = _script;
                bChanged = false;
            }
        }

        /// <summary>
        /// Casts the DataContext to ScriptDocument, so OnLoaded must already have set it. The call
        /// blocks on InitializeAsync to store the document id, and the saved flag is restored
        /// because loading the text raises changes.
        /// </summary>
        private void Roslyn_Loaded(object sender, RoutedEventArgs e)
        {
            var roslyn = (RoslynCodeEditor)sender;
            roslyn.Focus();

            if (_language == SyntaxLanguage.CSharp || _language == SyntaxLanguage.VBNet)
            {
                var hold = bChanged;
                ((ScriptDocument)roslyn.DataContext).Id = roslyn.InitializeAsync(
                    ScriptDocument.Host,
                    new ClassificationHighlightColors(),
                    Directory.GetCurrentDirectory(),
                    _script,
                    SourceCodeKind.Regular).Result;
                bChanged = hold;
            }
        }

        /// <summary>
        /// Any key in the editor invalidates the last compile and disables Run.
        /// </summary>
        private void Roslyn_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (bCompiled)
            {
                bCompiled = false;
                CheckButton(RunButton, false, run);
            }
        }

        /// <summary>
        /// Marks the script unsaved and, as with key presses, drops a successful compile so Run
        /// cannot execute stale code.
        /// </summary>
        private void Roslyn_TextChanged(object sender, EventArgs e)
        {
            bChanged = true;
            if (bCompiled)
            {
                bCompiled = false;
                CheckButton(RunButton, false, run);
            }
        }

        /// <summary>
        /// Wraps the provider only once, with dot and signature triggers off and null triggers
        /// treated as manual calls. Each tick then syncs Copy, Cut, Paste, Undo and Redo with the
        /// editor and clipboard.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (_manual == null && Editor.CompletionProvider != null)
            {
                _manual = new ManualOnlyCompletionProvider(Editor.CompletionProvider)
                { 
                    AllowSignatureHelp = false,
                    TreatNullTriggerAsManualInvoke = true,
                    AllowDotTrigger = false
                };
                Editor.CompletionProvider = _manual;
            }

            CheckButton(CopyButton, !string.IsNullOrEmpty(Editor.SelectedText), copy);
            CheckButton(CutButton, !string.IsNullOrEmpty(Editor.SelectedText), cut);
            CheckButton(PasteButton, Clipboard.ContainsText(), paste);
            CheckButton(UndoButton, Editor.CanUndo, undo);
            CheckButton(RedoButton, Editor.CanRedo, redo);
        }

        /// <summary>
        /// Closing still raises Window_Closing, which prompts when there are unsaved edits and can
        /// overwrite this DialogResult.
        /// </summary>
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            _toolWindow?.Invoke();
        }

        /// <summary>
        /// Toggles the AI panel column. Open lazily builds the content via the
        /// AiPanel factory; close collapses the column width to zero without
        /// destroying the cached element.
        /// </summary>
        private void AiButton_Click(object sender, RoutedEventArgs e)
        {
            // Open or closed is read from the column width: any positive width counts as open.
            if (_aiPanel == null) return;
            if (AiColumn.Width.Value > 0) CloseAiPanel(); else OpenAiPanel();
        }

        /// <summary>
        /// Calls the factory only on the first open, then restores the remembered width and a
        /// 5-pixel splitter column.
        /// </summary>
        private void OpenAiPanel()
        {
            if (_aiPanelContent == null)
            {
                var content = _aiPanel();
                _aiPanelContent = content;
                AiHost.Content = content;
            }
            AiColumn.Width = new GridLength(_aiPanelWidth);
            AiSplitterColumn.Width = new GridLength(5);
        }

        private void CloseAiPanel()
        {
            // A zero actual width, as before layout, keeps the previous value instead of storing
            // zero.
            var actual = AiColumn.ActualWidth;
            if (actual > 0) _aiPanelWidth = actual;  // remember user's drag/toggle size
            AiColumn.Width = new GridLength(0);
            AiSplitterColumn.Width = new GridLength(0);
        }

        /// <summary>
        /// Written on a worker thread in CompileButton_Click, read on the UI thread, cleared by
        /// edits; it gates the Run button.
        /// </summary>
        private bool bCompiled = false;

        /// <summary>
        /// Run is disabled before anything else. With an OnCompile handler attached, the handler
        /// takes over and the built-in compile is skipped.
        /// </summary>
        private void CompileButton_Click(object sender, RoutedEventArgs e)
        {
            CheckButton(RunButton, false, run);
            if (_onCompile != null)
            {
                _onCompile(this, EventArgs.Empty);
            }
            else
            {
                // Reached only without a handler, when Compile is enabled just for C# or VB.NET,
                // so DataContext holds a ScriptDocument.
                var viewModel = (ScriptDocument)Editor.DataContext;
                viewModel.Text = Editor.Text;
                Errors.Items.Clear();
                Errors.Items.Add("Compiling Script... ");

                // Compilation runs on the thread pool so the window stays responsive; results are
                // marshalled back through the dispatcher before the list and Run button are
                // touched.
                Task.Run(() =>
                {
                    bCompiled = viewModel.Compile();
                    this.Dispatcher.Invoke(() =>
                    {
                        Errors.Items.Clear();
                        if (bCompiled)
                        {
                            Errors.Items.Add("Script Compiled Successfully!");
                        }
                        else
                        {
                            // Splits the result on CRLF into one list item per line and drops
                            // empty lines; lines that start with "(" can then be used by GotoLine.
                            viewModel.Result.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).ForEach(x => Errors.Items.Add(x));
                        }

                        CheckButton(RunButton, bCompiled, run);
                    });
                });
                
            }
        }

        private void RunButton_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ScriptDocument)Editor.DataContext;
            try
            {
                // Executes through the ScriptDocument with the fixed names "Module" and "Execute";
                // any exception is shown formatted in a message box.
                viewModel.Execute("Module", "Execute");
            }
            catch (Exception ex)
            {
                MessageBox.Show(CoreUtils.FormatException(ex));
            }
        }

        private void GotoLine(string line)
        {
            if (line.StartsWith("("))
            {
                var pos = int.Parse(line[1..].Split(',')[0]);
                Editor.ScrollToLine(pos);
            }
        }

        /// <summary>
        /// Navigates when exactly one error is newly selected.
        /// </summary>
        private void Errors_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                GotoLine(e.AddedItems[0].ToString());
            }
        }

        /// <summary>
        /// Runs before the click changes selection, so clicking an already-selected error scrolls
        /// to it again.
        /// </summary>
        private void Errors_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Errors.SelectedItems.Count == 1)
            {
                GotoLine(Errors.SelectedItems[0].ToString());
            }
        }

        /// <summary>
        /// Prompts only when there are unsaved edits. Cancel keeps the window open, and Yes raises
        /// OnSave, which saves nothing when no handler is attached. DialogResult records whether
        /// Yes was chosen, and the exception for a non-modal window is swallowed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (bChanged)
            {
                var result = MessageBox.Show("Script has changed.  Do you wish to save this script before closing?", "Save Changes",
                    MessageBoxButton.YesNoCancel);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    return;
                }

                if (result == MessageBoxResult.Yes)
                {
                    _onSave?.Invoke(this, EventArgs.Empty);
                }

                try
                {
                    DialogResult = result == MessageBoxResult.Yes;
                }
                catch (InvalidOperationException)
                {
                    // ignored
                }
            }
        }
        
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Save();
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            Editor.Copy();
        }

        private void CutButton_Click(object sender, RoutedEventArgs e)
        {
            Editor.Cut();
        }

        private void PasteButton_Click(object sender, RoutedEventArgs e)
        {
            Editor.Paste();
        }

        private void UndoButton_Click(object sender, RoutedEventArgs e)
        {
            Editor.Undo();
        }

        private void RedoButton_Click(object sender, RoutedEventArgs e)
        {
            Editor.Redo();
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Snippets_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Inserts the snippet in place of the current selection. Double-clicking with nothing
            // selected does nothing.
            if (SnippetList.SelectedValue != null)
                Editor.SelectedText = SnippetList.SelectedValue.ToString();
        }

        /// <summary>
        /// A single newly selected section shows its snippet array; anything else empties the list.
        /// </summary>
        private void SnippetSection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 1)
            {
                SnippetList.ItemsSource = _snippets[e.AddedItems[0].ToString()];
            }

            else
                SnippetList.ItemsSource = null;
        }

        #endregion

        /// <summary>
        /// Unlike Save, Ctrl+S never closes the window and only acts when a save handler exists.
        /// </summary>
        private void SaveCommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {

            if(_onSave != null)
            {

                bChanged = false;
                _onSave(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// Without a save handler Ctrl+S is disabled.
        /// </summary>
        private void SaveCommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _onSave != null;
        }
    }

    #region Custom Button Handling

    /// <summary>
    /// Describes a custom editor button. Click raises OnClick with Form as sender and Item as
    /// payload, so handlers get a null sender until Form is assigned.
    /// </summary>
    public class DynamicEditorButton
    {
        public DynamicEditorButton(string name, ImageSource image, object item, ClickHandler onclick)
        {
            Name = name;
            OnClick = onclick;
            Item = item;
            Image = image;
        }

        public string Name { get; set; }
        public object Item { get; set; }

        public ImageSource Image { get; set; }

        public Button Button { get; set; }

        public object Form { get; set; }

        public delegate void ClickHandler(object sender, object item);

        public event ClickHandler OnClick;

        public void Click()
        {
            OnClick?.Invoke(Form, Item);
        }

        /// <summary>
        /// Typed handler form, adapted to ClickHandler by DynamicEditorButtons.Add&lt;T&gt;.
        /// </summary>
        public delegate void ClickHandler<T>(object sender, T item);
    }

    /// <summary>
    /// Both Add overloads build a button, append it and return it so the caller can set Button or
    /// Form afterwards.
    /// </summary>
    public class DynamicEditorButtons : List<DynamicEditorButton>
    {
        public DynamicEditorButton Add(string name, ImageSource image, object item,
            DynamicEditorButton.ClickHandler onclick)
        {
            var button = new DynamicEditorButton(name, image, item, onclick);
            Add(button);
            return button;
        }

        public DynamicEditorButton Add<T>(string name, ImageSource image, T item,
            DynamicEditorButton.ClickHandler<T> onClick)
        {
            // The wrapper casts the stored item back to T on each click, so replacing Item with a
            // value of another type makes the click throw.
            var button = new DynamicEditorButton(name, image, item, (o, e) => onClick(o, (T)e));
            Add(button);
            return button;
        }
    }

    #endregion
    /// <summary>
    /// Offers one Help utility whose command opens a help page built from the static Slug.
    /// </summary>
    public class DynamicEditorFormModel
    {
        public ObservableCollection<UtilityItem> Utilities { get; }

        public DynamicEditorFormModel()
        {
            Utilities = new ObservableCollection<UtilityItem>
            {
                new UtilityItem
                {
                    Name = "Help",
                    Icon = Lucide.circle_help,
                    Text = "",
                    Mode = SizeMode.Normal,
                    Command = HelpCommand,
                }
            };
        }

        /// <summary>
        /// A new command is created on every read; the constructor keeps the instance it got when
        /// building the Help item.
        /// </summary>
        public DelegateCommand HelpCommand => new(HelpCommandAction);

        private void HelpCommandAction(object param)
        {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // handler; a null Slug concatenates as empty.
            Process.Start(new ProcessStartInfo("https://docs.example/wiki/index.php/" + Slug) { UseShellExecute = true });
        }

        /// <summary>
        /// Static, so one value is shared by every model instance and read when Help is clicked.
        /// </summary>
        public static string Slug { get; set; }
    }
}
