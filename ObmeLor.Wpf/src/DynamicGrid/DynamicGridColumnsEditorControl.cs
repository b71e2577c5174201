/*
 * Edits a DynamicGridColumns value. A disabled text box shows the column names, and an Edit button
 * opens a modal columns editor. Setting ColumnsType loads that type's default columns and enables
 * the button, and the setters write to TextBox. CreateEditor must therefore build the controls
 * before ColumnsType or Columns is assigned a new value. CreateEditor ends by taking the type from
 * the editor definition, so the defaults show as soon as the control exists. RetrieveValue and
 * UpdateValue pass the held columns to and from the base editor.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObmeLor.DynamicGrid
{
    public class DynamicGridColumnsEditorControl : DynamicEditorControl<DynamicGridColumns, DynamicGridColumnsEditorAttribute>
    {
        
        private DynamicGridColumns _columns;

        private TextBox TextBox { get; set; }
        private Button Edit { get; set; }

        /// <summary>
        /// The setter always refreshes the display. For example, columns Name and Code show as
        /// "Name; Code", and null shows an empty box.
        /// </summary>
        private DynamicGridColumns Columns
        {
            get => _columns;
            set
            {
                _columns = value;
                if (value != null)
                    TextBox.Text = string.Join("; ", value.Select(x => x.ColumnName));
                else
                    TextBox.Text = "";
            }
        }

        private System.Type _columnsType { get; set; }

        public System.Type ColumnsType
        {
            get => _columnsType;
            set
            {
                // Columns are rebuilt only when the type actually changes, so assigning the same
                // type again keeps any columns the user has edited. The button state and
                // CheckChanged still run on every assignment.
                if (_columnsType != value)
                {
                    if (value != null)
                    {
                        // Each core default column for the type is converted with
                        // DynamicGridColumn.FromCoreGridColumn into a fresh collection.
                        var columns = ObmeLor.Core.DefaultColumns.GetDefaultColumns(value);
                        DynamicGridColumns dgcs = new DynamicGridColumns();
                        foreach (var c in columns.Select(DynamicGridColumn.FromCoreGridColumn))
                        {
                            dgcs.Add(c);
                        }
                        Columns = dgcs;
                    }
                    else
                        Columns = null;
                }
                _columnsType = value;
                if (Edit != null)
                    Edit.IsEnabled = value != null;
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

        public override void SetColor(Color color)
        {
            TextBox.Background = new SolidColorBrush(color);
        }

        public override void SetFocus()
        {
            TextBox.Focus();
        }

        public override void Configure()
        {
        }

        /// <summary>
        /// Lays out a two-column grid: the text box fills the star-sized column and the button
        /// takes the auto-sized one.
        /// </summary>
        protected override FrameworkElement CreateEditor()
        {
            var grid = new Grid();
            grid.VerticalAlignment = VerticalAlignment.Stretch;
            grid.HorizontalAlignment = HorizontalAlignment.Stretch;
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });

            // The text box is display only, so every change to the columns has to go through the
            // Edit button.
            TextBox = new TextBox
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 0),
                IsEnabled = false
            };
            TextBox.SetValue(Grid.ColumnProperty, 0);
            TextBox.SetValue(Grid.RowProperty, 0);

            // The button is not focusable, so SetFocus and keyboard focus stay on the text box. It
            // starts enabled only if a type is already known.
            Edit = new Button
            {
                VerticalAlignment = VerticalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(5, 1, 0, 1),
                Width = 45,
                Content = "Edit",
                Focusable = false,
                IsEnabled = ColumnsType != null
            };
            Edit.SetValue(Grid.ColumnProperty, 1);
            Edit.SetValue(Grid.RowProperty, 0);
            Edit.Click += EditButton_Click;
            grid.Children.Add(TextBox);
            grid.Children.Add(Edit);

            // This assignment runs after both controls exist, which is what lets the setter fill
            // the text box and set the button state safely.
            ColumnsType = EditorDefinition.Type;

            return grid;
        }
        
        private void EditButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing opens unless both a type and a column list are present.
            if (ColumnsType == null || Columns == null) return;

            var editor = new DynamicGridColumnsEditor(new DynamicGridObjectColumnSchema(ColumnsType, null),
                ColumnsType)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // The dialog starts from the current columns. They are replaced only when ShowDialog
            // returns true; a null or false result leaves them unchanged.
            editor.Columns.AddRange(Columns);
            if (editor.ShowDialog().Equals(true))
            {
                Columns = editor.Columns;
            }
        }

        protected override DynamicGridColumns RetrieveValue()
        {
            // Never returns null; with no columns the base editor receives an empty collection.
            return Columns ?? new DynamicGridColumns();
        }

        protected override void UpdateValue(DynamicGridColumns value)
        {
            // Values are discarded while no type is set, so the display stays empty.
            if (ColumnsType != null)
                Columns = value;
            else
                Columns = null;
        }
    }
}
