/*
 * Dialog that hosts a DynamicColumnGrid for a schema and exposes its column list and DirectEdit
 * flag. OK and Cancel set DialogResult and close, and the grid loads its rows once the window has
 * loaded.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public partial class DynamicGridColumnsEditor
{
    private readonly DynamicColumnGrid ColumnGrid;

    public DynamicGridColumnsEditor(IDynamicGridColumnSchema schema, Type type)
    {
        InitializeComponent();

        if (type == null)
            Title = "Select Columns";
        else
            Title =  $"Select Columns for {type.Name.Neatify()}";
        
        ColumnGrid = new DynamicColumnGrid(schema);
        // The inner grid spans three columns of the XAML grid.
        ColumnGrid.SetValue(Grid.ColumnSpanProperty, 3);
        ColumnGrid.Margin = new Thickness(5, 5, 5, 5);
        
        grid.Children.Add(ColumnGrid);
        // Holds the list the inner grid gave at construction, so callers read edited columns from
        // it after closing.
        Columns = ColumnGrid.Columns;
    }

    public DynamicGridColumns Columns { get; }

    public bool DirectEdit
    {
        get => ColumnGrid.DirectEdit;
        set => ColumnGrid.DirectEdit = value;
    }

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ColumnGrid.Refresh(true, true);
    }
}
