/*
 * Provides the WPF control for the column-name editor: a disabled text box shows the current name
 * and a ".." button opens the schema's column-name picker. The value lives in _value, which is set
 * either by the picker or by UpdateValue, and RetrieveValue returns it, so the text box only
 * displays the name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;


namespace ObmeLor.DynamicGrid
{
    public class DynamicColumnNameEditorControl : DynamicEditorControl<string, DynamicColumnNameEditor>
    {
        private TextBox TextBox;
        private Button Edit;

        public override void Configure()
        {

        }
        protected override FrameworkElement? CreateEditor()
        {
            Grid Layout = new Grid();
            Layout.VerticalAlignment = VerticalAlignment.Stretch;
            Layout.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The text box takes the remaining width and the button only what it needs.
            Layout.AddColumn(GridUnitType.Star, 1);
            Layout.AddColumn(GridUnitType.Auto, 1);
            // Disabled so the name can only change through the picker.
            this.TextBox = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 0),
                IsEnabled = false
            };
            this.Edit = new Button
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 1, 0, 1),
                Padding = new Thickness(5, 0, 5, 0),
                Width = 20,
                Content = "..",
                Focusable = false
            };
            Edit.Click += EditButton_Click;
            
            Layout.AddChild(TextBox, 0, 0);
            Layout.AddChild(Edit, 0, 1);


            return Layout;
        }

        private string _value = "";

        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing without a schema or when the picker is cancelled; a chosen name is
            // stored, shown and reported through CheckChanged.
            if(EditorDefinition.Schema != null && DynamicGridColumnNameSelectorGrid.SelectColumnName(EditorDefinition.Schema, out string columnName))
            {
                _value = columnName;
                TextBox.Text = _value;
                CheckChanged();
            }
        }

        public override int DesiredHeight()
        {
            return 25;
        }

        public override int DesiredWidth()
        {
            return int.MaxValue;
        }

        /// <summary>
        /// SetColor and SetFocus use the text box made in CreateEditor, so that method has to have
        /// run first.
        /// </summary>
        public override void SetColor(System.Windows.Media.Color color)
        {
            TextBox.Background = color.ToBrush();
        }

        public override void SetFocus()
        {
            TextBox.Focus();
        }

        protected override string RetrieveValue()
        {
            return _value;
        }

        protected override void UpdateValue(string value)
        {
            _value = value;            
            TextBox.Text = value;
        }
    }
}
