/*
 * Edits a sort-order value that is stored as a serialized string but shown as read-only OData text
 * beside an Edit button. UpdateValue turns the stored string into a SortOrder<T> object for the
 * current SortOrderType, and RetrieveValue serializes it back. Setting the SortOrder property
 * always refreshes the text box, so the text box must exist before that property or a changed
 * SortOrderType is assigned. CreateEditor builds the layout and then adopts the type from the
 * editor definition, which also sets whether Edit is enabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;

namespace ObmeLor.DynamicGrid;

public class SortOrderEditorControl : DynamicEditorControl<string, SortOrderEditor>
{
    private TextBox TextBox { get; set; }

    private Button Edit { get; set; }

    private ISortOrder _sortOrder;
    /// <summary>
    /// Writes the text box on every assignment, so the displayed OData text always matches the held
    /// object; null shows as empty text.
    /// </summary>
    private ISortOrder SortOrder
    {
        get => _sortOrder;
        set
        {
            _sortOrder = value;
            if (value != null)
            {
                TextBox.Text = value.AsOData();
            }
            else
            {
                TextBox.Text = "";
            }
        }
    }
    
    private Type _sortOrderType { get; set; }
    /// <summary>
    /// Changing the type drops the current sort order, because a sort order built for one type
    /// cannot be reused for another; assigning the same type keeps it.
    /// </summary>
    public Type SortOrderType 
    { 
        get => _sortOrderType; 
        set
        {
            if (_sortOrderType != value)
            {
                SortOrder = null;
            }
            _sortOrderType = value;
            // Edit is null until CreateEditor runs, so before then only the stored type changes.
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

    protected override FrameworkElement CreateEditor()
    {
        var grid = new Grid()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1.0, GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto});

        TextBox = new TextBox()
        {
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 0),
            IsEnabled = false
        };
        TextBox.SetValue(Grid.ColumnProperty, 0);
        TextBox.SetValue(Grid.RowProperty, 0);
        
        Edit = new Button(){
            VerticalAlignment = VerticalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(5, 1, 0, 1),
            Content = "Edit",
            Width = 45,
            Focusable = false,
            IsEnabled = SortOrderType != null
        };
        Edit.SetValue(Grid.ColumnProperty, 1);
        Edit.SetValue(Grid.RowProperty, 0);
        Edit.Click += EditButton_Click;

        grid.Children.Add(TextBox);
        grid.Children.Add(Edit);

        // This runs after the text box and button exist, because a type change clears SortOrder,
        // whose setter writes TextBox.Text.
        SortOrderType = EditorDefinition.Type;
        
        return grid;
    }
    
    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (SortOrderType != null)
        {
            _ = SortOrder;
        }
    }


    protected override string RetrieveValue()
    {
        // An absent sort order is stored as an empty string rather than as a serialized null.
        return SortOrder == null ? "" : Serialization.Serialize(SortOrder, false);
    }

    protected override void UpdateValue(string? value)
    {
        if (SortOrderType != null)
        {
            // Builds the closed generic type at runtime, e.g. a SortOrderType of some entity type
            // T gives SortOrder<T>, so the string is read back as the matching sort order; a
            // result that is not an ISortOrder ends up as null and empty text.
            var type = typeof(SortOrder<>).MakeGenericType(SortOrderType);
            SortOrder = Serialization.Deserialize(type, value, false) as ISortOrder;
        }
        else
        {
            SortOrder = null;
        }
    }
}
