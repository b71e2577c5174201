// Stand-in for ICSharpCode.AvalonEdit (AvalonEdit, not served): a code text editor built on WPF's TextBox, holding the named highlighting it is given without colouring the text.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit
{
    public class TextEditor : TextBox
    {
        public TextEditor()
        {
            AcceptsReturn = true;
            AcceptsTab = true;
            TextArea = new TextArea(this);
        }

        public TextArea TextArea { get; }
        public IHighlightingDefinition? SyntaxHighlighting { get; set; }
        public bool ShowLineNumbers { get; set; }
    }
}

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing surface: TextEntering fires before typed text goes in.</summary>
    public class TextArea
    {
        internal TextArea(TextBox box) { box.PreviewTextInput += (s, e) => TextEntering?.Invoke(s, e); }
        public event TextCompositionEventHandler? TextEntering;
    }
}

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public class HighlightingManager
    {
        private sealed class Definition(string name) : IHighlightingDefinition { public string Name { get; } = name; }

        public static HighlightingManager Instance { get; } = new();

        public IHighlightingDefinition? GetDefinition(string name) => string.IsNullOrEmpty(name) ? null : new Definition(name);
    }
}
