/*
 * Edits a column selection for a given type. The selection is shown as a read-only summary of
 * column names, with an Edit button that opens a ColumnsEditorGrid in a dialog. ColumnsType
 * decides which Columns<T> the value is built and deserialized as, and it enables Edit. The value
 * itself is the serialized Columns object, produced by RetrieveValue and parsed by UpdateValue.
 * CreateEditor must run before any assignment that changes Columns, because the Columns setter
 * writes into TextBox.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.Wpf.DynamicGrid.Editors.ColumnsEditor;

namespace ObmeLor.DynamicGrid;

public class ColumnsEditorControl : DynamicEditorControl<string, ColumnsEditor>
{
    private TextBox TextBox { get; set; }
    private Button Edit { get; set; }

    private IColumns _columns;

    /// <summary>
    /// Every assignment refreshes the summary text: names "Code" and "Name" show as "Code; Name",
    /// and null shows an empty box.
    /// </summary>
    private IColumns Columns
    {
        get => _columns;
        set
        {
              _columns = value;
              if (value != null)
              {
                  TextBox.Text = String.Join("; ", value.ColumnNames());
              }
              else
              {
                  TextBox.Text = "";
              }
        }
    }

    private Type _columnsType;

    public Type ColumnsType
    {
        get => _columnsType;
        set
        {
            // Only a different type replaces Columns with a fresh default set, so reassigning the
            // same type keeps the user's edited columns.
            if (_columnsType != value)
            {
                if (value != null)
                {
                    Columns = ObmeLor.Core.Columns.Create(value);
                }
                else
                {
                    Columns = null;
                }
            }
            _columnsType = value;
            // Edit is checked for null because this setter can run before CreateEditor has built
            // the button. A null type leaves the button disabled.
            if (Edit != null)
            {
                Edit.IsEnabled = value != null;
            }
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

    public override void SetColor(System.Windows.Media.Color color)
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

    protected override FrameworkElement CreateEditor()
    {
        var grid = new Grid
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The box is disabled because its text is only a summary; changes go through the Edit
        // dialog.
        TextBox = new TextBox
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0,0,0,0),
            IsEnabled = false
        };
        TextBox.SetValue(Grid.ColumnProperty, 0);
        TextBox.SetValue(Grid.RowProperty, 0);

        Edit = new Button()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Width = 45d,
            Content = "Edit",
            Focusable = false,
            IsEnabled = ColumnsType != null
        };
        Edit.SetValue(Grid.ColumnProperty, 1);
        Edit.SetValue(Grid.RowProperty, 0);
        Edit.Click += EditButton_Click;
        
        grid.Children.Add(TextBox);
        grid.Children.Add(Edit);

        // Runs after both controls exist, so the setter can fill TextBox and set Edit.IsEnabled
        // from the definition's type.
        ColumnsType = EditorDefinition.Type;

        return grid;
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // Without a type or a column set there is nothing for ColumnsEditorGrid to work on, so the
        // click does nothing.
        if (ColumnsType is null || Columns is null)
            return;
        var grid = new ColumnsEditorGrid(ColumnsType, Columns);
        grid.Refresh(true, true);
        var dlg = new DynamicContentDialog(grid, true)
        {
            Title = "Edit Columns", Width = 400, Height = 600, WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        // The first change made in the grid enables the dialog's save.
        grid.OnChanged += (o, a) =>
        {
            dlg.CanSave = true;
        };
        // Only an accepted dialog replaces Columns and reports a change; cancelling keeps the
        // previous set.
        if (dlg.ShowDialog() == true)
        {
            Columns = grid.GetColumns();
            CheckChanged();
        }
    }

    protected override string RetrieveValue()
    {
        // A missing column set is stored as "".
        if (Columns is null)
            return "";
        return Serialization.Serialize(Columns);
    }

    protected override void UpdateValue(string value)
    {
        if (ColumnsType != null)
        {
            // The generic type is closed over ColumnsType, giving Columns<T> for the configured
            // type. If deserialization yields null or something that is not IColumns, a fresh
            // default set from Columns.Create is used instead.
            Columns = (Serialization.Deserialize(typeof(Columns<>).MakeGenericType(ColumnsType), value)
                as IColumns) ?? ObmeLor.Core.Columns.Create(ColumnsType);
        }
        else
        {
            Columns = null;
        }
    }
}
