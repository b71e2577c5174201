/*
 * Edits a string code in an upper-casing text box, with the definition's buttons docked to its
 * right. Typed and pasted text is checked against the definition's ValidChars, and every text
 * change is reported through CheckChanged. When CreateButtons reports hasReadonly, the text box is
 * disabled and shown in silver.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ObmeLor.Core;

namespace ObmeLor.DynamicGrid
{
    public class CodeEditorControl : DynamicEditorControl<string, BaseCodeEditor>
    {
        private TextBox Editor;

        public override void Configure()
        {
            
        }

        protected override FrameworkElement CreateEditor()
        {
            DockPanel panel = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };

            var button = CreateButtons(out var hasReadonly);
            foreach (var b in button)
            {
                b.SetValue(DockPanel.DockProperty, Dock.Right);
                panel.Children.Add(b);
                panel.Width += b.Width + 5;
            }
            // Upper-cases typed input; IsTextAllowed also upper-cases text before checking it, so
            // ValidChars is matched against upper-case characters.
            Editor = new TextBox() { CharacterCasing = CharacterCasing.Upper };
            Editor.VerticalContentAlignment = VerticalAlignment.Center;
            Editor.SetValue(DockPanel.DockProperty, Dock.Left);

            if (hasReadonly)
            {
                Editor.Background = new SolidColorBrush(Colors.Silver);
                Editor.IsEnabled = false;
            }
            
            Editor.TextChanged += (_, _) => CheckChanged();
            Editor.PreviewTextInput += Editor_PreviewTextInput;
            // Pasted text does not pass through PreviewTextInput, so this handler checks it
            // separately.
            DataObject.AddPastingHandler(Editor,Editor_TextPaste);
            panel.Children.Add(Editor);

            return panel;
        }

        private void Editor_TextPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Clipboard content that is not text is always rejected, and pasted text is rejected
            // whole if any one character is not allowed.
            if (e.DataObject.GetDataPresent(typeof(string)))
            {
                string? validChars = EditorDefinition?.ValidChars;
                string text = (string)e.DataObject.GetData(typeof(string));
                if (!IsTextAllowed(text,validChars))
                    e.CancelCommand();
            }
            else
            {
                e.CancelCommand();
            }
        }

        private bool IsTextAllowed(string text, string? allowable)
        {
            // Null, empty or whitespace ValidChars means no restriction. Otherwise every
            // upper-cased character must appear in it: with "ABC123", "a1" passes and "a-1" fails.
            if (string.IsNullOrWhiteSpace(allowable))
                return true;
            return text.ToUpper().ToCharArray().All(c => allowable.Contains(c));
        }

        private void Editor_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            string? validChars = EditorDefinition?.ValidChars;

            // Setting Handled discards the typed text.
            e.Handled = !IsTextAllowed(e.Text, validChars);
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            // Allows 150 for the text box plus each button's width and a 5 gap; for example, two
            // buttons 30 wide give 150 + 35 + 35 = 220.
            int fields = 150;
            if (EditorDefinition is IButtonEditor editor)
            {
                if (editor.Buttons != null)
                {
                    foreach (var button in editor.Buttons)
                    {
                        fields += button.Width + 5;
                    }
                }
            }

            return fields;
        }

        protected override string RetrieveValue()
        {
            return Editor.Text;
        }

        protected override void UpdateValue(string value)
        {
            Editor.Text = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
            Editor.Background = new SolidColorBrush(color);
        }
    }
}
