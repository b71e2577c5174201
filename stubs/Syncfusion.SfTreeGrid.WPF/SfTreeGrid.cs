// Stand-in for Syncfusion.UI.Xaml.TreeGrid (Syncfusion.SfTreeGrid.WPF, paid and not served): a plain control holding the tree's nodes, columns, selection and events the program uses; it draws no cells.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.ScrollAxis;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.TreeGrid")]

namespace Syncfusion.UI.Xaml.TreeGrid
{
    public enum AutoExpandMode { None, RootNodes, AllNodes }
    public enum FilterLevel { Root, All, Extended }
    public enum TreeColumnSizer { None, Auto, AutoWithLastColumnFill, AutoLastColumnFill, SizeToCells, SizeToHeader, Star }

    public class TreeNode
    {
        public object? Item { get; set; }
        public TreeNode? ParentNode { get; set; }
        public ObservableCollection<TreeNode> ChildNodes { get; } = new();
        public bool IsExpanded { get; set; }
        public int Level { get; set; }
    }

    public class TreeNodes : ObservableCollection<TreeNode>
    {
        /// <summary>The node that holds an item, searched through the whole tree.</summary>
        public TreeNode? GetNode(object? item)
        {
            foreach (var node in this)
            {
                if (Equals(node.Item, item)) return node;
                var child = new TreeNodes();
                foreach (var c in node.ChildNodes) child.Add(c);
                if (child.GetNode(item) is { } found) return found;
            }
            return null;
        }
    }

    public class TreeGridView
    {
        public Predicate<object>? Filter { get; set; }
        public TreeNodes Nodes { get; } = new();
        /// <summary>
        /// Both refreshes do nothing in this stub, so Filter never hides a node.
        /// </summary>
        public void Refresh() { }
        public void RefreshFilter() { }
    }

    /// <summary>The tree grid: items whose children come from ChildPropertyName, with columns, selection and events.</summary>
    public class SfTreeGrid : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(SfTreeGrid),
            new PropertyMetadata(null, (d, e) => ((SfTreeGrid)d).OnItemsSourceChanged()));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfTreeGrid));

        public SfTreeGrid()
        {
            SelectionController = new TreeGridRowSelectionController(this);
            TreeGridColumnSizer = new TreeGridColumnSizer();
        }

        public object? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        /// <summary>The mapping name of the column that shows the expander.</summary>
        public string ExpanderColumn { get; set; } = "";
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public ObservableCollection<object> SelectedItems { get; } = new();
        public object? CurrentItem => SelectedItems.FirstOrDefault();
        public bool ShowRowHeader { get; set; }
        public double RowHeaderWidth { get; set; }
        internal TreeGridPanel TreePanel => _treePanel ??= new TreeGridPanel { Grid = this };
        private TreeGridPanel? _treePanel;
        public TreeGridColumns Columns { get; set; } = new();
        public TreeGridView View { get; } = new();
        public TreeGridRowSelectionController SelectionController { get; set; }
        public TreeGridRowDragDropController RowDragDropController { get; set; } = new();
        public TreeGridColumnSizer TreeGridColumnSizer { get; set; }
        public CellRenderers CellRenderers { get; } = new();
        public ObservableCollection<StackedHeaderRow> StackedHeaderRows { get; } = new();

        public string ChildPropertyName { get; set; } = "";
        public bool AllowAutoSizingExpanderColumn { get; set; }
        public bool AllowDraggingRows { get; set; }
        public bool AllowEditing { get; set; }
        public bool AllowSelectionOnExpanderClick { get; set; } = true;
        public bool AutoGenerateColumns { get; set; } = true;
        public AutoExpandMode AutoExpandMode { get; set; }
        public TreeColumnSizer ColumnSizer { get; set; }
        public EditTrigger EditTrigger { get; set; }
        public FilterLevel FilterLevel { get; set; }
        public GridLinesVisibility GridLinesVisibility { get; set; }
        public NavigationMode NavigationMode { get; set; }
        public GridSelectionMode SelectionMode { get; set; }
        public double HeaderRowHeight { get; set; } = 24;
        public double RowHeight { get; set; } = 24;
        public Brush? SelectionBackground { get; set; }
        public Brush? SelectionForeground { get; set; }
        public Style? ExpanderCellStyle { get; set; }
        public Style? FilterPopupStyle { get; set; }
        public Style? RowStyle { get; set; }
        public DataTemplate? RowDragDropTemplate { get; set; }
        public ContextMenu? HeaderContextMenu { get; set; }

        public event EventHandler<GridSelectionChangingEventArgs>? SelectionChanging;
        public event EventHandler<GridSelectionChangedEventArgs>? SelectionChanged;
        public event EventHandler<TreeGridCurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;
        public event EventHandler<CurrentCellEndEditEventArgs>? CurrentCellEndEdit;
        public event EventHandler<CurrentCellDropDownSelectionChangedEventArgs>? CurrentCellDropDownSelectionChanged;
        public event EventHandler<TreeGridCellTappedEventArgs>? CellTapped;
        public event EventHandler<TreeGridCellDoubleTappedEventArgs>? CellDoubleTapped;
        public event EventHandler<TreeGridCellToolTipOpeningEventArgs>? CellToolTipOpening;
        public event EventHandler<TreeGridFilterChangedEventArgs>? FilterChanged;
        public event EventHandler<TreeGridItemsSourceChangedEventArgs>? ItemsSourceChanged;
        public event EventHandler<NodeExpandedEventArgs>? NodeExpanded;
        public event EventHandler<NodeCollapsedEventArgs>? NodeCollapsed;
        public event EventHandler<NodeCollapsingEventArgs>? NodeCollapsing;
        public event EventHandler<CurrentCellActivatedEventArgs>? CurrentCellActivated;

        protected virtual void OnItemsSourceChanged()
        {
            View.Nodes.Clear();
            if (ItemsSource is IEnumerable items)
                foreach (var item in items)
                    View.Nodes.Add(BuildNode(item, null, 0));
            ItemsSourceChanged?.Invoke(this, new TreeGridItemsSourceChangedEventArgs());
        }

        private TreeNode BuildNode(object item, TreeNode? parent, int level)
        {
            var node = new TreeNode { Item = item, ParentNode = parent, Level = level };
            // Children are read once, when ItemsSource is set; AutoExpandMode is not applied, so
            // every node starts collapsed, and changes to a child collection later do not reach
            // the tree, unlike SfTreeGrid, which follows them.
            if (!string.IsNullOrEmpty(ChildPropertyName) && item.GetType().GetProperty(ChildPropertyName)?.GetValue(item) is IEnumerable children)
                foreach (var child in children)
                    node.ChildNodes.Add(BuildNode(child, node, level + 1));
            return node;
        }

        private IEnumerable<TreeNode> AllNodes(IEnumerable<TreeNode> nodes) => nodes.SelectMany(n => AllNodes(n.ChildNodes).Prepend(n));

        public void ExpandAllNodes() { foreach (var n in AllNodes(View.Nodes)) n.IsExpanded = true; }
        public void CollapseAllNodes() { foreach (var n in AllNodes(View.Nodes)) n.IsExpanded = false; }
        public void ExpandNode(TreeNode node) { node.IsExpanded = true; NodeExpanded?.Invoke(this, new NodeExpandedEventArgs { Node = node }); }
        public TreeNode? GetNodeAtRowIndex(int rowIndex)
        {
            var visible = new List<TreeNode>();
            void Walk(IEnumerable<TreeNode> nodes) { foreach (var n in nodes) { visible.Add(n); if (n.IsExpanded) Walk(n.ChildNodes); } }
            Walk(View.Nodes);
            var index = rowIndex - 1;
            return index >= 0 && index < visible.Count ? visible[index] : null;
        }
        public void ScrollInView(RowColumnIndex rowColumnIndex) { }
        public void RefreshColumns() { }
    }

    public class TreeGridColumns : ObservableCollection<TreeGridColumn>
    {
        /// <summary>The column bound to a property.</summary>
        public TreeGridColumn this[string mappingName] => this.First(c => c.MappingName == mappingName);
        public void Suspend() { }
        public void Resume() { }
    }

    public class TreeGridColumn : GridColumnBase
    {
        public new TreeColumnSizer ColumnSizer { get; set; }
    }
    public class TreeGridTextColumn : TreeGridColumn { }
    public class TreeGridDateTimeColumn : TreeGridColumn
    {
        public string Pattern { get; set; } = "";
    }

    public static class TreeGridHelper
    {
        public static TreeGridPanel GetTreePanel(this SfTreeGrid grid) => grid.TreePanel;
        /// <summary>Redraws a row; the stand-in draws no rows, so there is nothing to redo.</summary>
        public static void UpdateDataRow(this SfTreeGrid grid, int rowIndex) { }
    }

    public static class TreeGridIndexResolver
    {
        /// <summary>The node shown in a row: row 0 is the header, then the expanded nodes in order.</summary>
        public static TreeNode? GetNodeAtRowIndex(this SfTreeGrid grid, int rowIndex)
        {
            var visible = new List<TreeNode>();
            void Walk(IEnumerable<TreeNode> nodes) { foreach (var n in nodes) { visible.Add(n); if (n.IsExpanded) Walk(n.ChildNodes); } }
            Walk(grid.View.Nodes);
            return rowIndex >= 1 && rowIndex <= visible.Count ? visible[rowIndex - 1] : null;
        }
    }
    public class TreeGridTemplateColumn : TreeGridColumn { }
    public class TreeGridCheckBoxColumn : TreeGridColumn { }

    public class TreeGridNumericColumn : TreeGridColumn
    {
        public int NumberDecimalDigits { get; set; }
        public string NumberGroupSeparator { get; set; } = ",";
        public System.Windows.Media.Int32Collection NumberGroupSizes { get; set; } = new();
    }

    public class TreeGridCurrencyColumn : TreeGridColumn
    {
        public string CurrencySymbol { get; set; } = "$";
        public int CurrencyDecimalDigits { get; set; } = 2;
        public string CurrencyGroupSeparator { get; set; } = ",";
        public System.Windows.Media.Int32Collection CurrencyGroupSizes { get; set; } = new();
    }

    public class TreeGridComboBoxColumn : TreeGridColumn
    {
        public IEnumerable? ItemsSource { get; set; }
        public string DisplayMemberPath { get; set; } = "";
        public string SelectedValuePath { get; set; } = "";
    }

    public class TreeGridColumnSizer
    {
        public void Refresh() { }
    }

    public class TreeGridRowSelectionController
    {
        public TreeGridRowSelectionController(SfTreeGrid treeGrid) { TreeGrid = treeGrid; }
        protected SfTreeGrid TreeGrid { get; }
        public GridCurrentCellManager CurrentCellManager { get; } = new();
        /// <summary>
        /// This stub always returns false and handles no key, unlike Syncfusion's controller.
        /// </summary>
        public virtual bool HandleKeyDown(KeyEventArgs args) => false;
    }

    public class TreeGridCurrentCellBeginEditEventArgs : CurrentCellBeginEditEventArgs { }

    public class TreeGridCellTappedEventArgs : GridEventArgs
    {
        public TreeGridColumn? Column { get; set; }
        public object? Record { get; set; }
        public TreeNode? Node { get; set; }
        public RowColumnIndex RowColumnIndex { get; set; }
        public MouseButton ChangedButton { get; set; }
    }

    public class TreeGridCellDoubleTappedEventArgs : TreeGridCellTappedEventArgs { }

    public class TreeGridCellToolTipOpeningEventArgs : GridEventArgs
    {
        public TreeGridColumn? Column { get; set; }
        public object? Record { get; set; }
        public RowColumnIndex RowColumnIndex { get; set; }
        public ToolTip ToolTip { get; set; } = new();
    }

    public class TreeGridFilterChangedEventArgs : GridEventArgs
    {
        public TreeGridColumn? Column { get; set; }
        public IList<FilterPredicate> FilterPredicates { get; set; } = new List<FilterPredicate>();
    }

    public class TreeGridItemsSourceChangedEventArgs : GridEventArgs { }
    public class NodeExpandedEventArgs : GridEventArgs { public TreeNode? Node { get; set; } }
    public class NodeCollapsedEventArgs : GridEventArgs { public TreeNode? Node { get; set; } }
    public class NodeCollapsingEventArgs : System.ComponentModel.CancelEventArgs { public TreeNode? Node { get; set; } }

    public class TreeGridRowDragDropController
    {
        public event EventHandler<TreeGridRowDragStartEventArgs>? DragStart;
        public event EventHandler<TreeGridRowDragOverEventArgs>? DragOver;
        public event EventHandler<TreeGridRowDropEventArgs>? Drop;
        public event EventHandler<TreeGridRowDroppedEventArgs>? Dropped;
    }

    public class TreeGridRowDragStartEventArgs : GridCancelEventArgs
    {
        public ObservableCollection<TreeNode> DraggingNodes { get; set; } = new();
        public bool Handled { get; set; }
    }

    public class TreeGridRowDragOverEventArgs : GridEventArgs
    {
        public IDataObject? Data { get; set; }
        public TreeNode? TargetNode { get; set; }
        public DropPosition DropPosition { get; set; }
        public bool IsFromOutSideSource { get; set; }
        public bool Handled { get; set; }
        public ObservableCollection<TreeNode> DraggingNodes { get; set; } = new();
    }

    public class TreeGridRowDropEventArgs : TreeGridRowDragOverEventArgs { }
    public class TreeGridRowDroppedEventArgs : TreeGridRowDragOverEventArgs { }

    public class TreeDataColumnBase
    {
        public TreeGridColumn TreeGridColumn { get; set; } = new TreeGridTextColumn();
        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
    }

    public class TreeGridStackedHeaderCell : ContentControl { }
    public class TreeGridHeaderCell : ContentControl { public TreeGridColumn? Column { get; set; } }
    /// <summary>The panel of the tree grid's rows; RowHeights gives their total height.</summary>
    public class TreeGridPanel : Panel
    {
        internal SfTreeGrid? Grid { get; set; }
        /// <summary>
        /// Nothing fills RowHeights in this stub, so TotalExtent stays 0, unlike SfTreeGrid's
        /// panel.
        /// </summary>
        public LineSizeCollection RowHeights { get; } = new();

        /// <summary>The row under a point: header row 0, then one row per visible node.</summary>
        public RowColumnIndex PointToCellRowColumnIndex(Point point, bool allowOutsideLines = false)
        {
            var header = Grid?.HeaderRowHeight ?? 24;
            // The column is always 0, and stacked header rows, scrolling and per-row heights are
            // ignored; for example, with both heights at 24, Y = 60 gives row 2.
            var row = point.Y < header ? 0 : 1 + (int)((point.Y - header) / (Grid?.RowHeight ?? 24));
            return new RowColumnIndex(row, 0);
        }
    }

    public class LineSizeCollection : List<double>
    {
        public double TotalExtent => this.Sum();
    }
    public class TreeGridRowControl : ContentControl { }

    /// <summary>The filter pop-up of a tree grid column header.</summary>
    public class TreeGridFilterControl : GridFilterControl
    {
        public static new readonly DependencyProperty SortOptionVisibilityProperty = GridFilterControl.SortOptionVisibilityProperty;
        public static new readonly DependencyProperty ImmediateUpdateColumnFilterProperty = GridFilterControl.ImmediateUpdateColumnFilterProperty;
    }
}

namespace Syncfusion.UI.Xaml.TreeGrid.Cells
{
    using Syncfusion.UI.Xaml.TreeGrid;

    public abstract class TreeGridVirtualizingCellRenderer<TDisplay, TEdit> where TDisplay : FrameworkElement where TEdit : FrameworkElement
    {
        public virtual void OnInitializeDisplayElement(TreeDataColumnBase dataColumn, TDisplay uiElement, object dataContext) { uiElement.DataContext = dataContext; }
        public virtual void OnInitializeEditElement(TreeDataColumnBase dataColumn, TEdit uiElement, object dataContext) { uiElement.DataContext = dataContext; }
    }

    public class TreeGridStackedHeaderCellRenderer : TreeGridVirtualizingCellRenderer<TreeGridStackedHeaderCell, TreeGridStackedHeaderCell> { }
}

namespace Syncfusion.UI.Xaml.TreeGrid.Filtering { internal static class NamespaceMarker { } }
