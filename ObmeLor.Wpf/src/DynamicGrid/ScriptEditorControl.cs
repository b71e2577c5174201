/*
 * Edits a script string through an Edit.. button that opens a modal ScriptEditorWindow. The script
 * is kept in a field that RetrieveValue reads and that UpdateValue or an accepted dialog replaces.
 * A click on a definition whose exact type is ScriptEditor and whose Type is TemplateEditor
 * invokes the definition's event instead of opening the window. The optional ToolWindow and
 * AiPanel delegates are passed to each window that opens, and CheckChanged runs only after the
 * dialog is accepted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;

namespace ObmeLor.DynamicGrid
{
    public class ScriptEditorControl : DynamicEditorControl<string, ScriptEditor>
    {
        private Button Editor;

        static ScriptEditorControl()
        {
        }

        private string script = "";

        public ScriptEditorControl()
        {
            // This default lasts only until Configure copies the language from EditorDefinition.
            SyntaxLanguage = SyntaxLanguage.CSharpScript;
        }

        public SyntaxLanguage SyntaxLanguage { get; set; }

        /// <summary>
        /// When set, it is handed to the editor window as its tool window action.
        /// </summary>
        public Action<ScriptEditorWindow> ToolWindow { get; set; }

        /// <summary>
        /// When set, it is handed to the editor window as its AI panel factory.
        /// </summary>
        public Func<ScriptEditorWindow, FrameworkElement> AiPanel { get; set; }

        public event OnScriptEditorClickedEvent OnEditorClicked;
        
        public override void Configure()
        {
            SyntaxLanguage = EditorDefinition.SyntaxLanguage;
        }

        protected override FrameworkElement CreateEditor()
        {
            Editor = new Button()
            {
                Content = @"Edit..",
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                Width = 50,
            };
            Editor.Click += Editor_Click;
            
            return Editor;
        }

        private void Editor_Click(object sender, RoutedEventArgs e)
        {
            // The type test is exact, so subclasses of ScriptEditor skip the template check and
            // always open the window.
            if (EditorDefinition.GetType() == typeof(ScriptEditor))
                CheckTemplateEditor();
            else
                ShowEditor();
        }

        private void CheckTemplateEditor()
        {
            var baseEditorDef = EditorDefinition;

            if (baseEditorDef.Type == ScriptEditorType.TemplateEditor)
            {
                baseEditorDef.InvokeEvent();
            }
            else
            {
                ShowEditor();
            }
        }

        private void ShowEditor()
        {
            var editor = new ScriptEditorWindow(script, SyntaxLanguage, "ScriptEditor");
            if (ToolWindow != null)
                editor.ToolWindow = () => ToolWindow(editor);
            if (AiPanel != null)
                editor.AiPanel = () => AiPanel(editor);
            // ShowDialog blocks until the window closes; cancelling leaves script unchanged and
            // raises no change.
            if (editor.ShowDialog() == true)
            {
                script = editor.Script;
                CheckChanged();
            }
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return 100;
        }

        protected override string RetrieveValue()
        {
            return script;
        }

        protected override void UpdateValue(string value)
        {
            // The stored value is the text that the next ShowEditor opens with.
            script = value.NotWhiteSpaceOr("");
        }

        public override void SetFocus()
        {
            // Focuses the Edit.. button, which exists only after CreateEditor has run.
            Editor.Focus();
        }

        public override void SetColor(Color color)
        {
            // Nothing..
        }
    }
}
