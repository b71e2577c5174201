/*
 * Shows one property name of T as a grey gradient button. Clicking it opens the column name
 * selector over the sorted names of T's serializable properties and, if a name is chosen, shows it
 * and raises PropertyChanged. Clear resets the selection to null and also raises the event, while
 * assigning SelectedProperty directly raises nothing.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using ObmeLor.Core;
using ObmeLor.WPF;

namespace ObmeLor.DynamicGrid;

public class PropertyNode<T> : Button
{
    public event PropertyChangedHandler? PropertyChanged;

    public delegate void PropertyChangedHandler(string? property);

    private string? _selectedProperty;

    public string? SelectedProperty
    {
        get => _selectedProperty;
        set
        {
            _selectedProperty = value;
            // The button text follows the selection, so null leaves the button blank.
            Content = _selectedProperty;
        }
    }

    private readonly string[] ColumnNames;

    public PropertyNode(string? property)
    {
        VerticalAlignment = VerticalAlignment.Center;
        VerticalContentAlignment = VerticalAlignment.Top;

        HorizontalContentAlignment = HorizontalAlignment.Left;

        MinWidth = 100;
        Padding = new Thickness(5, 0, 5, 0);

        var stops = new GradientStopCollection();
        stops.Add(new GradientStop(Color.FromRgb(240, 240, 240), 0));
        stops.Add(new GradientStop(Color.FromRgb(229, 229, 229), 1));
        Background = new LinearGradientBrush(stops)
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        BorderBrush = Color.FromRgb(172, 172, 172).ToBrush();

        var columnNames = DatabaseSchema.Properties(typeof(T))
            .Where(x => x.IsSerializable)
            .Select(x => x.Name)
            .ToList();
        // ColumnNames reaches the selector in this order, sorted with the default string comparer.
        columnNames.Sort();
        ColumnNames = columnNames.ToArray();
        // A starting name that is not among the serializable properties is dropped, leaving the
        // button blank.
        SelectedProperty = columnNames.Contains(property) ? property : null;

        Click += PropertyNode_Click;
    }

    private void PropertyNode_Click(object sender, RoutedEventArgs e)
    {
        if (DynamicGridColumnNameSelectorGrid.SelectColumnName(typeof(T), ColumnNames, out var property, false))
        {
            SelectedProperty = property;
            PropertyChanged?.Invoke(property);
        }
    }

    public void Clear()
    {
        SelectedProperty = null;
        PropertyChanged?.Invoke(null);
    }
}
