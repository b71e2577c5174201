/*
 * Dialog for choosing an entity type, a property column and a filter for a sub-query. The
 * selectable types are a static, alphabetically sorted list of non-abstract, non-generic Entity
 * subclasses, built on first construction and reused afterwards. Any change of type, from the
 * combo box or from the QueryType setter, clears the column, installs a fresh empty filter and
 * reloads the column names. Callers must therefore assign QueryType before Column and Filter. The
 * Filter setter swaps a FilterNode<T> into row 2 of the grid, and the filter is read back from
 * that node.
 */
using System.Windows;
using System.Windows.Controls;
using ObmeLor.Core;
using ObmeLor.Wpf;

namespace ObmeLor.DynamicGrid;

public partial class SubQueryNodePopup : ThemableWindow
{
    /// <summary>
    /// Wraps a Type so the combo box displays the type's short Name through ToString.
    /// </summary>
    private class TypeEntry
    {
        public Type Type { get; set; }

        public TypeEntry(Type type)
        {
            Type = type;
        }

        public override string ToString()
        {
            return Type.Name;
        }
    }

    public Type? QueryType
    {
        get => ((Type.SelectedItem as TypeEntry)?.Type);
        set
        {
            // Assigning the already selected type returns early, so the current column and filter
            // survive.
            if (value == (Type.SelectedItem as TypeEntry)?.Type)
                return;

            // Starting from -1 means a type that is not in the list leaves nothing selected.
            Type.SelectedIndex = -1;
            foreach (var (item, index) in Type.Items.Cast<object>().Select((x, i) => (x, i)))
            {
                if ((item as TypeEntry)?.Type == value)
                {
                    Type.SelectedIndex = index;
                    break;
                }
            }
            // Selection changes also raise Type_SelectionChanged. This explicit call makes sure
            // the column and filter are reset after every assignment that gets this far.
            UpdateQueryType();
        }
    }

    private string? _column;
    
    public string? Column
    {
        get => _column;
        set
        {
            _column = value;
            // A null or whitespace column shows a single space on the Property button instead of a
            // name.
            Property.Content = (CoreUtils.IsNullOrWhiteSpace(value) ? " " : value);
        }
    }

    private FilterEditorConfiguration Configuration;
    
    private BaseFilterNode? FilterNode = null;
    public IFilter? Filter
    {
        // Reads the filter from the live node, so edits made in the tree are returned. Null when
        // no node exists.
        get => FilterNode?.GetFilter();
        set
        {
            // Any previous node is removed first, so at most one filter tree occupies the grid.
            if (FilterNode != null)
            {
                Grid.Children.Remove(FilterNode);
            }
            
            // A filter assigned while no type is selected is dropped, and Filter then reads null.
            if (value != null && QueryType != null)
            {
                // The node is built for the selected type with the filter as its ROOT and spans
                // both columns of row 2.
                FilterNode = Activator.CreateInstance(typeof(FilterNode<>).MakeGenericType(QueryType), value, FilterNodeType.ROOT, Configuration) as BaseFilterNode;
                FilterNode.SetValue(Grid.RowProperty, 2);
                FilterNode.SetValue(Grid.ColumnProperty, 0);
                FilterNode.SetValue(Grid.ColumnSpanProperty, 2);
                Grid.Children.Add(FilterNode);
            }
            else
            {
                FilterNode = null;
            }
        }
    }

    private string[] ColumnNames = Array.Empty<string>();

    /// <summary>
    /// Static and shared by all popups, so the reflection scan runs only once per process.
    /// </summary>
    private static List<Type> _types = null;
    
    public SubQueryNodePopup(FilterEditorConfiguration configuration)
    {

        InitializeComponent();

        if (_types == null)
        {
            _types = CoreUtils.TypeList(x =>
                !x.IsAbstract && !x.IsGenericType && x.IsSubclassOf(typeof(Entity))).ToList();
            _types.Sort((a, b) => a.Name.CompareTo(b.Name));
        }

        foreach (var type in _types)
            Type.Items.Add(new TypeEntry(type));

        Type.SelectionChanged += Type_SelectionChanged;

        Configuration = configuration;
    }

    private void Type_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateQueryType();
    }

    private void UpdateQueryType()
    {
        var type = (Type.SelectedItem as TypeEntry)?.Type;
        Column = null;
        if (type != null)
        {
            Filter = Activator.CreateInstance(typeof(Filter<>).MakeGenericType(type)) as IFilter;
            Property.IsEnabled = true;
            // Only serializable properties become choices, sorted by name.
            ColumnNames = DatabaseSchema.Properties(type).Where(x => x.IsSerializable).Select(x => x.Name).ToList().OrderBy(x => x).ToArray();
        }
        else
        {
            Filter = null;
            Property.IsEnabled = false;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Property_Click(object sender, RoutedEventArgs e)
    {
        var type = (Type.SelectedItem as TypeEntry)?.Type;
        if (type != null)
        {
            // An empty or whitespace choice clears the column to null.
            if (DynamicGridColumnNameSelectorGrid.SelectColumnName(type, ColumnNames, out string name))
            {
                Column = (CoreUtils.IsNullOrWhiteSpace(name) ? null : name);
            }
        }
    }
}
