// Stand-in for Syncfusion.UI.Xaml.Grid's SfDataGrid (Syncfusion.SfGrid.WPF, paid and not served): a plain control holding the grid's items, columns, selection, summaries and events the program uses; it draws no cells.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid.Cells;
using Syncfusion.UI.Xaml.ScrollAxis;

[assembly: XmlnsDefinition("http://schemas.syncfusion.com/wpf", "Syncfusion.UI.Xaml.Grid")]

namespace Syncfusion.UI.Xaml.Grid
{
    public enum GridSelectionMode { None, Single, Multiple, Extended }
    public enum GridSelectionUnit { Row, Cell, Any }
    public enum NavigationMode { Row, Cell }
    public enum EditTrigger { OnTap, OnDoubleTap }
    public enum GridLinesVisibility { None, Horizontal, Vertical, Both }
    public enum GridLengthUnitType { None, Auto, AutoLastColumnFill, AutoWithLastColumnFill, SizeToCells, SizeToHeader, Star }
    public enum FilterRowPosition { None, Top, FixedTop, Bottom }
    public enum FilterRowEditorType { TextBox, Numeric, MultiSelectComboBox, ComboBox, DateTime, CheckBox }
    public enum FilterRowCondition { Equals, NotEquals, LessThan, LessThanOrEqual, GreaterThan, GreaterThanOrEqual, Contains, NotContains, BeginsWith, EndsWith, Null, NotNull, Empty, NotEmpty, After, Before, AfterOrEqual, BeforeOrEqual }
    public enum DropPosition { None, DropAbove, DropBelow, DropAsChild, Default }
    public enum ScrollMode { None, Async, LineByLine }

    public class SortComparer
    {
        public string PropertyName { get; set; } = "";
        public IComparer<object>? Comparer { get; set; }
    }

    public class GroupColumnDescription
    {
        public string ColumnName { get; set; } = "";
    }

    public enum DropIndicatorMode { Line, DropBox }
    public enum AutoFitMode { AutoFit, Default, SmartFit }
    public enum SummaryCalculationUnit { AllRows, SelectedRows, SelectedCells, Mixed }

    /// <summary>The data grid: its items, columns, selection, summaries and events.</summary>
    public class SfDataGrid : Control
    {
        public DataTemplate? HeaderTemplate { get; set; }
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(SfDataGrid),
            new PropertyMetadata(null, (d, e) => ((SfDataGrid)d).OnItemsSourceChanged()));
        public static readonly DependencyProperty RowHeightProperty = DependencyProperty.Register(nameof(RowHeight), typeof(double), typeof(SfDataGrid), new PropertyMetadata(24.0));
        public static readonly DependencyProperty HeaderRowHeightProperty = DependencyProperty.Register(nameof(HeaderRowHeight), typeof(double), typeof(SfDataGrid), new PropertyMetadata(24.0));
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(SfDataGrid));
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(SfDataGrid), new PropertyMetadata(-1));

        public SfDataGrid()
        {
            SelectionController = new GridSelectionController(this);
            RowDragDropController = new GridRowDragDropController();
            GridColumnSizer = new GridColumnSizer(this);
        }

        public object? ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public double RowHeight { get => (double)GetValue(RowHeightProperty); set => SetValue(RowHeightProperty, value); }
        public double HeaderRowHeight { get => (double)GetValue(HeaderRowHeightProperty); set => SetValue(HeaderRowHeightProperty, value); }
        public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        public GridColumns Columns { get; set; } = new();
        public GridCellInfo? CurrentCellInfo { get; set; }
        public ObservableCollection<SortComparer> SortComparers { get; } = new();
        public ObservableCollection<GroupColumnDescription> GroupColumnDescriptions { get; } = new();
        public bool AutoExpandGroups { get; set; }
        public string GroupCaptionTextFormat { get; set; } = "";
        public ScrollMode ScrollMode { get; set; }

        /// <summary>The selected cells: every column of each selected record.</summary>
        public List<GridCellInfo> GetSelectedCells() =>
            SelectedItems.SelectMany(item => Columns.Select(column => new GridCellInfo(column, item))).ToList();
        public ObservableCollection<object> SelectedItems { get; } = new();
        public ICollectionViewAdv View { get; } = new();
        public GridSelectionController SelectionController { get; set; }
        public GridRowDragDropController RowDragDropController { get; set; }
        public GridColumnSizer GridColumnSizer { get; set; }
        public CellRenderers CellRenderers { get; } = new();
        public CellRenderers FilterRowCellRenderers { get; } = new();
        public ObservableCollection<GridSummaryRow> TableSummaryRows { get; } = new();
        public ObservableCollection<StackedHeaderRow> StackedHeaderRows { get; } = new();

        public bool AllowDraggingRows { get; set; }
        public bool AllowEditing { get; set; }
        public bool AllowSorting { get; set; } = true;
        public bool AutoGenerateColumns { get; set; } = true;
        public bool CanMaintainScrollPosition { get; set; }
        public bool EnableDataVirtualization { get; set; }
        public bool ShowRowHeader { get; set; }
        public bool ShowToolTip { get; set; }
        public int FrozenColumnCount { get; set; }
        public GridSelectionMode SelectionMode { get; set; } = GridSelectionMode.Single;
        public GridSelectionUnit SelectionUnit { get; set; }
        public NavigationMode NavigationMode { get; set; }
        public EditTrigger EditTrigger { get; set; }
        public GridLinesVisibility GridLinesVisibility { get; set; } = GridLinesVisibility.Both;
        public GridLengthUnitType ColumnSizer { get; set; }
        public FilterRowPosition FilterRowPosition { get; set; }
        public LiveDataUpdateMode LiveDataUpdateMode { get; set; }
        public DropIndicatorMode RowDropIndicatorMode { get; set; }
        public SummaryCalculationUnit SummaryCalculationUnit { get; set; }
        public Thickness CurrentCellBorderThickness { get; set; }
        public Brush? RowSelectionBrush { get; set; }
        public Brush? SelectionForegroundBrush { get; set; }
        public DataTemplate? RowDragDropTemplate { get; set; }
        public StyleSelector? RowStyleSelector { get; set; }
        public StyleSelector? TableSummaryRowStyleSelector { get; set; }
        public StyleSelector? TableSummaryCellStyleSelector { get; set; }
        public Style? FilterPopupStyle { get; set; }
        public ContextMenu? HeaderContextMenu { get; set; }
        public ObservableCollection<object> SelectedRows => SelectedItems;

        /// <summary>
        /// The stub raises none of these events except ItemsSourceChanged; changing SelectedItems
        /// or SelectedItem in code does not raise SelectionChanging or SelectionChanged.
        /// </summary>
        public event EventHandler<GridSelectionChangingEventArgs>? SelectionChanging;
        public event EventHandler<GridSelectionChangedEventArgs>? SelectionChanged;
        public event EventHandler<CurrentCellBeginEditEventArgs>? CurrentCellBeginEdit;
        public event EventHandler<CurrentCellEndEditEventArgs>? CurrentCellEndEdit;
        public event EventHandler<CurrentCellDropDownSelectionChangedEventArgs>? CurrentCellDropDownSelectionChanged;
        public event EventHandler<GridCellTappedEventArgs>? CellTapped;
        public event EventHandler<GridCellDoubleTappedEventArgs>? CellDoubleTapped;
        public event EventHandler<GridCellToolTipOpeningEventArgs>? CellToolTipOpening;
        public event EventHandler<GridFilterEventArgs>? FilterChanged;
        public event EventHandler<QueryRowHeightEventArgs>? QueryRowHeight;
        public event EventHandler<GridItemsSourceChangedEventArgs>? ItemsSourceChanged;
        public event EventHandler<AutoGeneratingColumnArgs>? AutoGeneratingColumn;
        public event EventHandler<GridQueryCoveredRangeEventArgs>? QueryCoveredRange;

        /// <summary>
        /// View.Records holds every item in source order; this stub applies no SortComparers,
        /// GroupColumnDescriptions or column filter predicates, unlike SfDataGrid's view.
        /// </summary>
        protected virtual void OnItemsSourceChanged()
        {
            View.Records.Clear();
            if (ItemsSource is IEnumerable items)
                foreach (var item in items)
                    View.Records.Add(new RecordEntry { Data = item });
            ItemsSourceChanged?.Invoke(this, new GridItemsSourceChangedEventArgs());
        }

        /// <summary>
        /// This stub scrolls nothing.
        /// </summary>
        public void ScrollInView(RowColumnIndex rowColumnIndex) { }
        public void ClearFilters() { foreach (var c in Columns) c.FilterPredicates.Clear(); }
        public void SelectAll() { SelectedItems.Clear(); foreach (var r in View.Records) SelectedItems.Add(r.Data!); }
        public void UpdateDataRow(int rowIndex) { }

        /// <summary>The rows above the first record: the stacked header rows, the header row and a filter row at the top.</summary>
        internal int HeaderLineCount => StackedHeaderRows.Count + 1 + (FilterRowPosition is FilterRowPosition.Top or FilterRowPosition.FixedTop ? 1 : 0);
    }

    public class GridColumns : ObservableCollection<GridColumn>
    {
        public GridColumn? this[string mappingName] => this.FirstOrDefault(c => c.MappingName == mappingName);
        public void Suspend() { }
        public void Resume() { }
    }

    public class CellRenderers : Dictionary<string, object>
    {
        public new void Remove(string key) => base.Remove(key);
    }

    public class GridColumnSizer
    {
        private readonly SfDataGrid _grid;
        public GridColumnSizer(SfDataGrid grid) { _grid = grid; }
        public bool GetAutoRowHeight(int rowIndex, GridRowSizingOptions options, out double height, bool fromCache) => GetAutoRowHeight(rowIndex, options, out height);
        /// <summary>
        /// This stub always returns false with RowHeight, whatever the cell contents, and ignores
        /// the options and the cache flag; Syncfusion's sizer measures the row's cells and returns
        /// true when it has worked out a height.
        /// </summary>
        public bool GetAutoRowHeight(int rowIndex, GridRowSizingOptions options, out double height)
        {
            height = _grid.RowHeight;
            return false;
        }
        public void Refresh() { }
    }

    public class GridRowSizingOptions
    {
        public List<string> ExcludeColumns { get; set; } = new();
        public bool CanIncludeHiddenColumns { get; set; }
        public AutoFitMode AutoFitMode { get; set; }
    }

    /// <summary>FocusedElement, set on an element of a cell's edit template, gives that element the keyboard focus once it is loaded.</summary>
    public static class FocusManagerHelper
    {
        public static readonly DependencyProperty FocusedElementProperty = DependencyProperty.RegisterAttached("FocusedElement", typeof(bool), typeof(FocusManagerHelper),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is UIElement element && e.NewValue is true)
                    element.Dispatcher.BeginInvoke(() => element.Focus(), System.Windows.Threading.DispatcherPriority.Loaded);
            }));
    }
}
