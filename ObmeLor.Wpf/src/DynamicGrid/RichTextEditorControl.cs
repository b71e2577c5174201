/*
 * Wraps RichTextEditor as a dynamic grid editor for string values: CreateEditor builds it,
 * RetrieveValue and UpdateValue go through its Text property, and its OnChanged callback triggers
 * CheckChanged. The Editor field is set only in CreateEditor, so the other overrides need it to
 * have run first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Windows.Controls.RichTextBoxAdv;
using Syncfusion.Windows.Tools.Controls;
using Color = System.Windows.Media.Color;

namespace ObmeLor.DynamicGrid
{
    public class RichTextEditorControl : DynamicEditorControl<string, ObmeLor.Core.RichTextEditor>
    {
        private RichTextEditor Editor;

        static RichTextEditorControl()
        {
        }

        public override int DesiredHeight()
        {
            return int.MaxValue;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        public override void SetColor(Color color)
        {
            // While the control is disabled, the background is WhiteSmoke whatever color is passed
            // in.
            Editor.SetColor(IsEnabled ? color : Colors.WhiteSmoke);
        }

        public override void SetEnabled(bool enabled)
        {
            // Disabling makes the inner Syncfusion box read-only rather than disabling the
            // control.
            Editor.Editor.IsReadOnly = !enabled;
            SetColor(enabled ? Color : Colors.WhiteSmoke);
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        public override void Configure()
        {
            
        }

        protected override FrameworkElement CreateEditor()
        {
            using var profiler = new Profiler(true, "CreateEditor");

            MinHeight = 250;

            Editor = new RichTextEditor()
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VisibleButtons = EditorDefinition?.VisibleButtons ?? RichTextEditorButtons.All & ~RichTextEditorButtons.Color
            };
            Editor.OnChanged += _ => CheckChanged();

            return Editor;
        }

        protected override string RetrieveValue()
        {
            // Reading Text calls Save, which re-serializes the document only after edits.
            return Editor.Text;
        }

        protected override void UpdateValue(string value)
        {
            Editor.Text = value;
        }

    }
}
