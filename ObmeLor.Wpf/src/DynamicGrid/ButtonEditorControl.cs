/*
 * Holds a string behind a single labelled button: clicking passes the current string to the
 * OnClick handlers, which may replace it or cancel. Configure wires the definition's OnClick in,
 * and RetrieveValue and UpdateValue read and write the stored string, which starts as "".
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using System.ComponentModel;

namespace ObmeLor.DynamicGrid
{
    public class ButtonEditorControl : DynamicEditorControl<string, ButtonEditor>
    {
        private Button Editor;

        private string _data = "";

        public Action<object, ButtonEditorClickArgs> OnClick { get; set; }
        

        protected override FrameworkElement CreateEditor()
        {
            Editor = new Button()
            {
                Content = EditorDefinition.Label,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            Editor.Click += Editor_Click;

            return Editor;
        }

        /// <summary>
        /// Combines the definition's handler with any existing ones, so each further call attaches
        /// it again.
        /// </summary>
        public override void Configure()
        {
            var editor = EditorDefinition;
            if (editor == null)
                return;
            OnClick += editor.OnClick;
        }

        /// <summary>
        /// With no handlers, or when one sets Cancel, the stored string stays as it was; otherwise
        /// Data, as the handlers last left it, replaces it.
        /// </summary>
        private void Editor_Click(object sender, RoutedEventArgs e)
        {
            var eventargs = new ButtonEditorClickArgs()
            {
                Cancel = false,
                Data = _data
            };
            OnClick?.Invoke( this, eventargs );
            if( !eventargs.Cancel)
            {
                _data = eventargs.Data;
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
            return _data;
        }

        protected override void UpdateValue(string value)
        {
            _data = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        /// <summary>
        /// The colour is ignored for this button.
        /// </summary>
        public override void SetColor(Color color)
        {
            
        }
    }

}
