/*
 * Edits a string field through a single "Edit" button instead of a text box, keeping the text in a
 * private field that RetrieveValue returns and UpdateValue overwrites. A click reads that text as
 * a serialized list of the editor definition's element type and loads the items into a CoreTable
 * whose columns come from that type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid
{
    internal class JsonEditorControl : DynamicEditorControl<string, JsonEditor>
    {
        static JsonEditorControl()
        {

        }

        /// <summary>
        /// Starts empty, so a click before any value arrives builds an empty list rather than
        /// deserializing.
        /// </summary>
        private string _value = "";
        private Button _button;

        public JsonEditorControl()
        {
            Width = 150;
        }
        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return 150;
        }

        public override void SetColor(Color color)
        {
            // Needs the button made in CreateEditor; calling this first would throw a
            // NullReferenceException.
            _button.Background = new SolidColorBrush(color);
        }

        public override void SetFocus()
        {

        }

        public override void Configure()
        {
        }

        protected override FrameworkElement CreateEditor()
        {
            _button = new Button();
            _button.Content = "Edit";

            _button.Click += _button_Click;

            return _button;
        }

        private void _button_Click(object sender, RoutedEventArgs e)
        {
            var dtotype = EditorDefinition.Type;
            var listtype = typeof(List<>).MakeGenericType(dtotype);

            // Blank or whitespace text gives a new empty list, so Count is 0 and the copied array
            // is empty; any other text is deserialized as that list type.
            var editor = (string.IsNullOrWhiteSpace(_value) ? Activator.CreateInstance(listtype) : Serialization.Deserialize(listtype, _value, false)) as IList;
            // The items are copied into a plain object array so they can be handed to LoadRows as
            // row data.
            object[] data = new object[editor.Count];
            editor.CopyTo(data, 0);

            var pagetable = new CoreTable();
            pagetable.LoadColumns(dtotype);
            pagetable.LoadRows(data);
        }

        protected override string RetrieveValue()
        {
            return _value;
        }

        protected override void UpdateValue(string value)
        {
            // The incoming value is kept as the stored text.
            _value = value;
        }
    }
}
