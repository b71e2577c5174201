/*
 * Multi-line string editor built on a wrapping TextBox that accepts Return and scrolls vertically.
 * Any text change sets a changed flag. The field's change check then runs on every keystroke when
 * the definition asks for immediate updates, and otherwise when focus leaves after an edit.
 */
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;
using System.Windows;

namespace ObmeLor.DynamicGrid
{
    public class MemoEditorControl : DynamicEditorControl<string, MemoEditor>
    {
        private TextBox Editor;

        static MemoEditorControl()
        {

        }

        public override void Configure()
        {

        }

        protected override FrameworkElement CreateEditor()
        {
            // A zero height means no fixed size: the editor gets a 50-unit minimum and may grow.
            // Any other height pins both minimum and maximum, so 120 gives exactly 120.
            if (EditorDefinition.Height.IsEffectivelyEqual(0))
            {
                base.MinHeight = 50;
            }
            else
            {
                MinHeight = EditorDefinition.Height;
                MaxHeight = EditorDefinition.Height;
            }

            Editor = new TextBox()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                TextWrapping = TextWrapping.Wrap,
                AcceptsReturn = true
            };
            
            Editor.TextChanged += (o, e) => {
                IsChanged = true;
                if (EditorDefinition.ImmediateUpdates)
                    CheckChanged();
            };
            // Committing on focus loss covers the case where immediate updates are off. Typed text
            // is checked once the user moves away.
            Editor.LostFocus += (o, e) =>
                {
                    if (IsChanged)
                        CheckChanged();
                };
            return Editor;
        }

        private bool IsChanged = false;

        public override int DesiredHeight()
        {
            return int.MaxValue;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        protected override string RetrieveValue()
        {
            return Editor.Text;
        }
        protected override void UpdateValue(string value)
        {
            // Text is assigned only when it differs. Each real assignment raises TextChanged,
            // which sets IsChanged and may run the change check.
            if (value != Editor.Text)
                Editor.Text = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
            // Puts the caret after the last character: "abc" gives 3, while null or empty gives 0.
            Editor.CaretIndex = string.IsNullOrEmpty(Value) ? 0 : Value.Length;
        }

        public override void SetColor(Color color)
        {
            Editor.Background = new SolidColorBrush(color);
        }
    }
}
