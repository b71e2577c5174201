/*
 * Builds a tree of column names from a schema and shows it in a modal dialog where the user picks
 * one leaf column. The constructor splits each dotted name into synthetic parent nodes and caches
 * the sorted list once. Each refresh runs Reload, which filters that cache into Items using
 * SearchText and OnlyVisible before handing off to the base grid. The nested tree component links
 * rows by ColumnName and ParentColumn and styles parent rows and the Comment column. Selecting
 * rows sets CanSave, which the dialog binds to its save state, and SelectColumnName returns the
 * chosen leaf's full name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using ObmeLor.Core;
using ObmeLor.WPF;
using System.Threading;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObmeLor.DynamicGrid;


public class DynamicGridColumnNameSelectorGrid : DynamicItemsListGrid<DynamicGridColumnNameSelectorItem>, INotifyPropertyChanged
{

    private bool _canSave;

    public bool CanSave
    {
        get => _canSave;
        set
        {
            _canSave = value;
            DoPropertyChanged();
        }
    }

    private bool _onlyVisible;

    public bool OnlyVisible
    {
        get => _onlyVisible;
        set
        {
            _onlyVisible = value;
            // Refresh runs before listeners are notified, so changing the flag filters the rows at
            // once through Reload.
            Refresh(false, true);
            DoPropertyChanged();
        }
    }

    /// <summary>
    /// Raises no change notification; the search box handler sets it and then calls Refresh itself.
    /// </summary>
    public string SearchText { get; set; } = "";

    /// <summary>
    /// The full sorted list built by the constructor; Reload only reads from it and builds Items as
    /// a separate list.
    /// </summary>
    private List<DynamicGridColumnNameSelectorItem> _items;

    public DynamicGridColumnNameSelectorGrid(IDynamicGridColumnSchema schema)
    {
        List<DynamicGridColumnNameSelectorItem> items = new();

        // Maps each dotted prefix to every leaf below it at any depth; one parent item is later
        // made per distinct prefix.
        var children = new Dictionary<string, List<DynamicGridColumnNameSelectorItem>>();

        foreach (var columnName in schema.ColumnNames)
        {
            var item = new DynamicGridColumnNameSelectorItem();

            var splits = columnName.Split('.');

            string? prefix = null;
            
            // For "Customer.Address.Street" the loop visits the first two parts, building
            // "Customer" then "Customer.Address", so prefix ends as the immediate parent; a name
            // with no dot leaves prefix null and the item at top level.
            for (var index = 0; index < splits.Length - 1; index++)
            {
                if (prefix == null)
                    prefix = splits[index];
                else
                    prefix = $"{prefix}.{splits[index]}";
                // The item is recorded under every ancestor prefix, not only its direct parent, so
                // a parent's visibility can consider all its descendants.
                children.GetValueOrAdd(prefix).Add(item);
            }
            
            item.ColumnName = columnName;
            item.ParentColumn = prefix;
            item.Display = splits[^1];
            item.IsParent = false;
            item.Comment = schema.GetComment(columnName) ?? "";
            item.IsVisible = schema.IsVisible(columnName);
            items.Add(item);
        }
        
        // Parents come only from prefixes, and a parent is visible if any leaf under it is; for
        // "Customer.Address" LastIndexOf gives 8, so ParentColumn is "Customer" and Display is
        // "Address".
        foreach (var (prefix, childItems) in children)
        {
            var split = prefix.LastIndexOf('.');
                
            var item = new DynamicGridColumnNameSelectorItem
            {
                ColumnName = prefix,
                    
                IsParent = true,
                Comment = schema.GetComment(prefix) ?? "",
                IsVisible = childItems.Any(x => x.IsVisible),
            };

            if (split == -1)
            {
                item.ParentColumn = null;
                item.Display = prefix;
            }
            else
            {
                item.ParentColumn = prefix.Substring(0, split);
                item.Display = prefix[(split + 1)..];
            }
            items.Add(item);
        }
            
        // Sort Alphabetically
        items.Sort((a,b) => a.ColumnName.CompareTo(b.ColumnName));
        // Sorting by full name places each parent ahead of its own children, since "Customer"
        // sorts before "Customer.Address".
        _items = items;
    }

    
    protected override void DoReconfigure(DynamicGridOptions options)
    {
        base.DoReconfigure(options);
        
        // Clearing after the base call discards the base defaults, leaving only row filtering on.
        options.Clear();
        options.FilterRows = true;
    }

    protected override void SelectItems(CoreRow[] rows)
    {
        base.SelectItems(rows);
        
        // Saving is allowed only if at least one selected row is a leaf; a selection of parents
        // only, or null, disables it.
        CanSave = rows != null && rows.Any(x => !LoadItem(x).IsParent);

        if (rows is not null)
            foreach (var row in rows)
                Component.ExpandRow(row);
    }

    protected override DynamicGridColumns LoadColumns()
    {
        var columns  = new DynamicGridColumns<DynamicGridColumnNameSelectorItem>();

        // Only two columns: Display at width 250 captioned "Name", and Comment using its editor
        // defaults; the tree component styles cells by the "Comment" name.
        columns.Add(x => x.Display, 250, "Name");
        columns.Add(x => x.Comment);
        
        return columns;
    }
    
    private ColumnNameTreeComponent? _uiComponent;
    /// <summary>
    /// Created once and reused, so CreateUIComponent and the ExpandRow calls in SelectItems act on
    /// the same instance.
    /// </summary>
    private ColumnNameTreeComponent Component => _uiComponent ??= new ColumnNameTreeComponent(this);

    protected override IDynamicGridUIComponent<DynamicGridColumnNameSelectorItem> CreateUIComponent()
    {
        return Component;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    protected void DoPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected override void Reload(Filters<DynamicGridColumnNameSelectorItem> criteria, Columns<DynamicGridColumnNameSelectorItem> columns,
        ref SortOrder<DynamicGridColumnNameSelectorItem> sort, CancellationToken token,
        Action<CoreTable?, Exception?>? action)
    {
        // ToList gives a fresh list, so the RemoveAll below never changes the cached items.
        if (SearchText.IsNullOrWhiteSpace())
        {
            Items = _items.ToList();
        }
        else
        {
            // Two passes: first leaves whose full name contains the text, case-insensitive, then
            // each parent with a kept leaf beneath it at any depth; "street" keeps
            // "Customer.Address.Street", "Customer" and "Customer.Address". Parents never match
            // the text directly.
            Items = new List<DynamicGridColumnNameSelectorItem>();
            foreach (var item in _items)
            {
                if (!item.IsParent && item.ColumnName.Contains(SearchText, StringComparison.CurrentCultureIgnoreCase))
                    Items.Add(item);
            }

            foreach (var item in _items)
            {
                if (item.IsParent && Items.Any(x => x.ColumnName.StartsWith(item.ColumnName + ".")))
                    Items.Add(item);
            }
        }

        if (OnlyVisible)
        {
            // Runs after the search filter, so hidden leaves and parents go from either result; a
            // parent is hidden only when all its leaves are.
            Items.RemoveAll(x => !x.IsVisible);
        }
        
        base.Reload(criteria, columns, ref sort, token, action);
    }

    public static bool SelectColumnName(Type type, IEnumerable<string> columnNames, out string value, bool showVisibilityButton = false)
    {
        return SelectColumnName(new DynamicGridObjectColumnSchema(type, columnNames), out value, showVisibilityButton);
    }
    
    /// <summary>
    /// Returns true with the full dotted name of the first selected row when it is a leaf; cancel,
    /// no selection or a parent gives false and an empty string.
    /// </summary>
    public static bool SelectColumnName(IDynamicGridColumnSchema schema, out string value, bool showVisibilityButton = false)
    {
        // The same flag turns on the visible-only filter and decides whether the checkbox column
        // gets any width.
        var grid = new DynamicGridColumnNameSelectorGrid(schema)
        {
            OnlyVisible = showVisibilityButton,
        };
        // Loads the rows once before the dialog opens; later loads come from the search and
        // checkbox.
        grid.Refresh(true, true);
        
        var label = new Label
        {
            Content = "Search:", Margin = new Thickness(0, 0, 5, 5)
        };

        var search = new TextBox
        {
            Background = Colors.LightYellow.ToBrush(),
            Height = 25d,
            Margin = new Thickness(0d, 0d, 0d, 5d),
            VerticalContentAlignment = VerticalAlignment.Center
        };

        search.TextChanged += (o, e) =>
        {
            grid.SearchText = search.Text;
            grid.Refresh(false, true);
        };

        var checkBox = new CheckBox
        {
            Content = "Only Visible?",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(5, 0, 0, 5)
        };
        
        // Toggling the box sets OnlyVisible, which refilters, and PropertyChanged keeps the box in
        // step with the property.
        checkBox.Bind(ToggleButton.IsCheckedProperty, grid, x => x.OnlyVisible, mode: BindingMode.Default);
        
        var panel = new Grid();
        
        panel.AddColumn(GridUnitType.Auto, 1);
        panel.AddColumn(GridUnitType.Star, 1);
        
        // With the flag off the third column gets width zero, so the checkbox is still added but
        // takes no space.
        if (showVisibilityButton)
            panel.AddColumn(GridUnitType.Auto, 1);
        else
            panel.AddColumn(0);
        
        panel.AddRow(GridUnitType.Auto, 1);
        panel.AddRow(GridUnitType.Star, 1);
        
        panel.AddChild(label, 0, 0);
        panel.AddChild(search, 0, 1);
        panel.AddChild(checkBox, 0, 2);
        // The tree fills the second row and spans all three columns.
        panel.AddChild(grid, 1, 0, 1, 3);
        
        var window = new DynamicContentDialog(panel, true)
        {
            Title = "Select Column", Width = 600d, Height = 600d,
            WindowStartupLocation = WindowStartupLocation.CenterScreen
        };
        DynamicGridColumnNameSelectorItem item;
        
        // The dialog's save state follows CanSave, which SelectItems updates on each selection
        // change.
        window.Bind(DynamicContentDialog.CanSaveProperty, grid, x => x.CanSave, mode: BindingMode.Default);
        
        // Double-clicking a leaf closes the dialog as accepted; the value is then read from the
        // selected rows after ShowDialog, not from the item set here.
        grid.OnCellDoubleClick += (o,e) =>
        {
            if (e.Row == null)
                return;
            item = grid.LoadItem(e.Row);
            if (!item.IsParent)
                window.DialogResult = true;
        };

        // Activated fires each time the window regains focus, so the search box gets focus again
        // each time.
        window.Activated += (o, e) =>
        {
            search.Focus();
        };
        
        if (window.ShowDialog() == true)
        {
            // Only the first selected row counts; it is checked again because CanSave can be true
            // when another selected row is the leaf.
            var row = grid.SelectedRows.FirstOrDefault();

            if (row is not null)
            {
                item = grid.LoadItem(row);
                if (!item.IsParent)
                {
                    value = item.ColumnName;
                    return true;
                }
            }
        }

        value = "";
        return false;
    }


    /// <summary>
    /// Builds the tree by keying rows on ColumnName and finding each row's parent through
    /// ParentColumn; a null ParentColumn puts the row at top level.
    /// </summary>
    private class ColumnNameTreeComponent : DynamicGridTreeUIComponent<DynamicGridColumnNameSelectorItem, string>
    {
        private DynamicGridColumnNameSelectorGrid Grid;
        
        public ColumnNameTreeComponent(DynamicGridColumnNameSelectorGrid grid) : base(x => x.ColumnName, x => x.ParentColumn)
        {
            Parent = grid;
            Grid = grid;
            ExpandMode = DynamicTreeGridExpandMode.None;
            ShowHeader = false;
            MinRowHeight = 25;
            GridLines = DynamicTreeGridLines.Horizontal;
        }
        
        /// <summary>
        /// The Comment column is always grey; parent rows are grey in every column; other cells
        /// keep the base colour.
        /// </summary>
        protected override Brush? GetCellForeground(CoreRow row, DynamicColumnBase column)
        {
            if (column is DynamicGridColumn c && c.ColumnName == "Comment")
                return Colors.Gray.ToBrush();
            
            var item = Grid.LoadItem(row);

            return item.IsParent ? Colors.Gray.ToBrush() : base.GetCellForeground(row, column);
        }
        
        /// <summary>
        /// Italics follow the same rule as the colour: Comment cells and all parent cells.
        /// </summary>
        protected override FontStyle? GetCellFontStyle(CoreRow row, DynamicColumnBase column)
        {
            if (column is DynamicGridColumn c && c.ColumnName == "Comment") 
                return FontStyles.Italic;
                        
            var item = Grid.LoadItem(row);
                
            return item.IsParent ? FontStyles.Italic : base.GetCellFontStyle(row, column);
        }
        
    }
}

/// <summary>
/// One picker row: ColumnName is the full dotted path and tree key, ParentColumn the parent's key
/// or null, Display the last segment, and IsParent marks group rows that can never be returned.
/// </summary>
public class DynamicGridColumnNameSelectorItem : BaseObject
{
    public string ColumnName { get; set; } = "";

    public string Display { get; set; } = "";

    public string? ParentColumn { get; set; }

    public string Comment { get; set; } = "";

    public bool IsVisible { get; set; }

    public bool IsParent { get; set; }
}
