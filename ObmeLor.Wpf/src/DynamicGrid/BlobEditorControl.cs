/*
 * Edits a byte array through a single labelled button: clicking passes the current bytes to the
 * OnClick handlers, which may replace them or cancel. Configure attaches the definition's OnClick,
 * and RetrieveValue and UpdateValue read and write the stored array, which starts empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using System.ComponentModel;

namespace ObmeLor.DynamicGrid
{
    public class BlobEditorControl : DynamicEditorControl<byte[], BlobEditor>
    {
        private Button Editor;

        private byte[] _data = new byte[0];

        public Action<object, BlobEditorClickArgs> OnClick { get; set; }
        

        /// <summary>
        /// Adds the definition's handler to any already on OnClick, so calling Configure twice
        /// makes it run twice per click.
        /// </summary>
        public override void Configure()
        {
            var editor = EditorDefinition;
            if (editor == null)
                return;
            OnClick += editor.OnClick;
        }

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
        /// The handlers see the current bytes in Data; unless one sets Cancel, whatever Data holds
        /// afterwards, even null, becomes the stored value.
        /// </summary>
        private void Editor_Click(object sender, RoutedEventArgs e)
        {
            var eventargs = new BlobEditorClickArgs()
            {
                Cancel = false,
                Data = _data
            };
            OnClick?.Invoke(this, eventargs);
            if (!eventargs.Cancel)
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

        protected override byte[] RetrieveValue()
        {
            return _data;
        }

        protected override void UpdateValue(byte[] value)
        {
            _data = value;
        }

        public override void SetFocus()
        {
            Editor.Focus();
        }

        /// <summary>
        /// The colour is not applied to the button.
        /// </summary>
        public override void SetColor(Color color)
        {
        }
    }

}
