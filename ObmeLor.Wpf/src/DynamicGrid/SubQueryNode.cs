/*
 * Edits a sub-query as a read-only text summary plus an Edit button. The node keeps three pieces
 * of state: the queried type, an optional column name and an optional filter. Edit hands these to
 * a SubQueryNodePopup and copies them back only when the dialog is accepted. Value rebuilds a
 * SubQuery<T> from that state through reflection, and assigning Value unpacks any ISubQuery into
 * the same three fields.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public class SubQueryNode : ValueNode
{
    private TextBox Display;
    private Button Edit;

    public SubQueryNode(FilterEditorConfiguration configuration)
    {
        Configuration = configuration;

        var panel = new DockPanel();

        Display = new TextBox()
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.LightYellow),
            Margin = new Thickness(0, 0, 5, 0),
            IsEnabled = false
        };

        Edit = new Button()
        {
            Content = "Edit",
            Padding = new Thickness(5)
        };
        Edit.Click += Edit_Click;

        // Edit is added before Display, so Display is the DockPanel's last child and stretches to
        // fill the space left of the button.
        Display.SetValue(DockPanel.DockProperty, Dock.Left);
        Edit.SetValue(DockPanel.DockProperty, Dock.Right);

        panel.Children.Add(Edit);
        panel.Children.Add(Display);

        Content = panel;
    }

    private Type? QueryType;
    private string? Column;
    private IFilter? Filter;

    private FilterEditorConfiguration Configuration;

    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        // The initializer sets QueryType before Column and Filter because the popup's QueryType
        // setter resets both. With no filter yet but a known type, an empty Filter<T> is supplied
        // so the popup opens with an editable filter.
        var popup = new SubQueryNodePopup(Configuration)
        {
            QueryType = QueryType,
            Column = Column,
            Filter = Filter ?? (QueryType == null
                ? null
                : Activator.CreateInstance(typeof(Filter<>).MakeGenericType(QueryType)) as IFilter)
        };
        // ShowDialog returns bool?, and a null result counts as cancel, leaving all three fields
        // unchanged.
        if (popup.ShowDialog() ?? false)
        {
            QueryType = popup.QueryType;
            Column = popup.Column;
            Filter = popup.Filter;
            Display.Text = GetSubQuery()?.ToString() ?? "";
        }
    }

    private object? GetSubQuery()
    {
        if (QueryType == null) return null;
        // The column name, when present, becomes a Column<T> for the queried type. Otherwise null
        // is passed on.
        object? column = Column == null ? null : Activator.CreateInstance(typeof(Column<>).MakeGenericType(QueryType), Column);
        // Every read builds a new SubQuery<T> from the current fields. Without a query type, the
        // node's value is null.
        return Activator.CreateInstance(typeof(SubQuery<>).MakeGenericType(QueryType), Filter, column);
    }

    public override object? Value
    {
        get => GetSubQuery();
        set
        {
            // Any value that is not an ISubQuery, including null, clears all three fields, so
            // Value then reads back as null.
            if (value is not ISubQuery subQuery)
            {
                QueryType = null;
                Column = null;
                Filter = null;
            }
            else
            {
                QueryType = subQuery.GetQueryType();
                Column = subQuery.GetColumn().Property;
                Filter = subQuery.GetFilter();
            }
            // The summary uses the assigned object's own ToString, not one rebuilt from the
            // unpacked fields.
            Display.Text = value?.ToString() ?? "";
        }
    }

    public override bool IsEnabled
    {
        // Enabled state is tracked by the Edit button's visibility. Display stays disabled
        // throughout, and only its background signals the state.
        get => Edit.Visibility == Visibility.Visible;
        set
        {
            Edit.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            Display.Background = value ? new SolidColorBrush(Colors.LightYellow) : new SolidColorBrush(Colors.LightGray);
        }
    }
}
