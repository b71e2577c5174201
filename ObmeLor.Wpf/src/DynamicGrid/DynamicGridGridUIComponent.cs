/*
 * Shows a parent-supplied CoreTable in a Syncfusion SfDataGrid by copying each CoreRow into a
 * DataTable row and recording the pair in _rowMap, so grid events can be turned back into CoreRow
 * and DynamicColumnBase objects for the IDynamicGridUIComponentParent. RefreshColumns builds grid
 * columns, summaries and stacked headers while keeping ColumnList parallel to DataGrid.Columns,
 * because GetColumn resolves grid column indices through it. RefreshData and AddRows then fill the
 * table, appending one ActionColumn{n} value per action column after each row's own values. Parent
 * must be assigned before columns are loaded, since its setter creates the cell-style converters
 * that column loading uses. Selection, clicks, keys, filters, drag and drop and cell edits are
 * handled here and reported to Parent, and grid filter predicates are saved per column so they
 * survive a column rebuild.
 */
#nullable enable

using System.Collections;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObmeLor.Core;
using ObmeLor.WPF;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.UI.Xaml.Grid.Cells;
using Syncfusion.UI.Xaml.Grid.Helpers;
using Syncfusion.UI.Xaml.Grid.RowFilter;
using Syncfusion.UI.Xaml.ScrollAxis;
using Colors = System.Windows.Media.Colors;
using TraversalRequest = System.Windows.Input.TraversalRequest;

namespace ObmeLor.DynamicGrid;

/// <summary>
/// Implements both UI component interfaces; everything the grid shows lives in the DataTable
/// assigned to DataGrid.ItemsSource.
/// </summary>
public class DynamicGridGridUIComponent : IDynamicGridUIComponent, IDynamicGridGridUIComponent
{
    /// <summary>
    /// Filter-row textbox renderer that displays a programmatically added filter value. The
    /// constructor registers it under its own type name, and LoadDataColumn selects it for data
    /// columns through FilterRowEditorType.
    /// </summary>
    public class GridFilterRowTextBoxRendererExt : GridFilterRowTextBoxRenderer
    {
        public override void OnInitializeDisplayElement(DataColumnBase dataColumn, TextBlock uiElement,
            object dataContext)
        {
            base.OnInitializeDisplayElement(dataColumn, uiElement, dataContext);
            // Only a filter marked Programmatic with at least one predicate supplies text, and
            // only the first predicate's value is shown, so a predicate with FilterValue "abc"
            // makes the box read "abc". User-entered filters or no filter leave the box empty.
            var filterValue = dataColumn.GridColumn.FilteredFrom == FilteredFrom.Programmatic &&
                              dataColumn.GridColumn.FilterPredicates.Count > 0
                ? dataColumn.GridColumn.FilterPredicates.FirstOrDefault()?.FilterValue
                : null;
            uiElement.Text = filterValue?.ToString() ?? string.Empty;
        }
    }

    public static GridFilterRowTextBoxRendererExt? renderer;

    private IDynamicGridUIComponentParent? _parent;
    /// <summary>
    /// Assigning Parent rebuilds all five cell-style converters, each wrapping one overridable Get*
    /// hook, and installs the row and summary style selectors. AddCellStyleConverters dereferences
    /// these converters with the null-forgiving operator, so Parent must be set before any columns
    /// are loaded.
    /// </summary>
    public IDynamicGridUIComponentParent? Parent
    {
        get => _parent;
        set
        {
            _parent = value;
            CellBackgroundConverter =
                new CellStyleConverter<Brush?>(this, GetCellBackground);
            CellForegroundConverter =
                new CellStyleConverter<Brush?>(this, GetCellForeground);
            CellFontSizeConverter =
                new CellStyleConverter<double?>(this, GetCellFontSize);
            CellFontStyleConverter = new CellStyleConverter<FontStyle?>(this,
                GetCellFontStyle);
            CellFontWeightConverter = new CellStyleConverter<FontWeight?>(this,
                GetCellFontWeight);

            // The parent's RowStyleSelector is cast directly, so it has to be a StyleSelector.
            DataGrid.RowStyleSelector = (StyleSelector)Parent.RowStyleSelector;
            DataGrid.TableSummaryRowStyleSelector =
                new SummaryRowStyleSelector(GetSummaryRowStyle);
            DataGrid.TableSummaryCellStyleSelector =
                new SummaryCellStyleSelector(this, GetSummaryCellStyle);
        }
    }

    /// <summary>
    /// The SfDataGrid itself is the control handed to the hosting layout.
    /// </summary>
    FrameworkElement IDynamicGridUIComponent.Control => DataGrid;

    IList<DynamicColumnBase> IDynamicGridGridUIComponent.ColumnList => ColumnList;

    /// <summary>
    /// The double row height is truncated, so 30.7 becomes 30.
    /// </summary>
    int IDynamicGridGridUIComponent.RowHeight => (int)RowHeight;
    /// <summary>
    /// The wrapped grid, created in the constructor and reachable by subclasses.
    /// </summary>
    protected readonly SfDataGrid DataGrid;
    private readonly ContextMenu ColumnsMenu;

    private CellStyleConverter<Brush?>? CellBackgroundConverter;
    private CellStyleConverter<Brush?>? CellForegroundConverter;
    private CellStyleConverter<double?>? CellFontSizeConverter;
    private CellStyleConverter<FontStyle?>? CellFontStyleConverter;
    private CellStyleConverter<FontWeight?>? CellFontWeightConverter;

    /// <summary>
    /// Null until RefreshData assigns a table; many members return early in that case.
    /// </summary>
    protected DataTable? DataGridItems => DataGrid.ItemsSource as DataTable;

    private DynamicGridLines _gridLines;

    public DynamicGridLines GridLines
    {
        get => _gridLines;
        set
        {
            _gridLines = value;
            // Any value other than Both, Vertical or Horizontal hides the lines.
            DataGrid.GridLinesVisibility = value switch
            {
                DynamicGridLines.Both => GridLinesVisibility.Both,
                DynamicGridLines.Vertical => GridLinesVisibility.Vertical,
                DynamicGridLines.Horizontal => GridLinesVisibility.Horizontal,
                _ => GridLinesVisibility.None
            };
        }
    }

    private DynamicGridSelectionUnit _selectionUnit = DynamicGridSelectionUnit.Row;

    public DynamicGridSelectionUnit SelectionUnit
    {
        get => _selectionUnit;
        set
        {
            _selectionUnit = value;
            // The current-cell border is 2 wide only when the value equals, by integer value, the
            // WPF DataGridSelectionUnit.Cell member, and 0 otherwise.
            DataGrid.CurrentCellBorderThickness = (int)value == (int)System.Windows.Controls.DataGridSelectionUnit.Cell
                ? new Thickness(2)
                : new Thickness(0);
            // Navigation and selection follow the chosen unit, moving and selecting single cells
            // in cell mode and whole rows in row mode.
            DataGrid.NavigationMode = value switch
            {
                DynamicGridSelectionUnit.Cell => NavigationMode.Cell,
                DynamicGridSelectionUnit.Row => NavigationMode.Row,
                _ => throw new InvalidEnumException<DynamicGridSelectionUnit>(value)
            };
            DataGrid.SelectionUnit = value switch
            {
                DynamicGridSelectionUnit.Cell => GridSelectionUnit.Cell,
                DynamicGridSelectionUnit.Row => GridSelectionUnit.Row,
                _ => throw new InvalidEnumException<DynamicGridSelectionUnit>(value)
            };
        }
    }

    private bool _showHeader;

    public bool ShowHeader
    {
        get => _showHeader;
        set
        {
            _showHeader = value;
            // Shown headers are 30 high and hidden ones collapse to 0; HeaderRowHeight writes the
            // same grid property, so whichever setter runs last wins.
            DataGrid.HeaderRowHeight = value ? 30 : 0;
        }
    }

    /// <summary>
    /// Base row height, also the minimum that DataGrid_QueryRowHeight gives every data row.
    /// </summary>
    public double RowHeight
    {
        get => DataGrid.RowHeight;
        set => DataGrid.RowHeight = value;
    }

    public double HeaderRowHeight
    {
        get => DataGrid.HeaderRowHeight;
        set => DataGrid.HeaderRowHeight = value;
    }

    public int FrozenColumns
    {
        get => DataGrid.FrozenColumnCount;
        set => DataGrid.FrozenColumnCount = value;
    }

    /// <summary>
    /// Row auto-fit options. ExcludeColumns is filled while columns load with fixed-height data
    /// columns and every action column, so only variable-height data columns can make a row taller.
    /// </summary>
    private readonly GridRowSizingOptions gridRowResizingOptions = new()
    {
        CanIncludeHiddenColumns = false,
        AutoFitMode = AutoFitMode.AutoFit
    };

    /// <summary>
    /// Serialized grid filter predicates per column mapping name, kept so user filters can be
    /// restored after RefreshColumns rebuilds the columns.
    /// </summary>
    private readonly Dictionary<string, string?> _filterpredicates = new();

    /// <summary>
    /// Parallel to DataGrid.Columns: both are appended together in LoadActionColumn and
    /// LoadDataColumn, so grid column index i maps to ColumnList[i] in GetColumn and
    /// GetFilterPredicates.
    /// </summary>
    protected readonly List<DynamicColumnBase> ColumnList = new();
    /// <summary>
    /// Action columns in load order; the column at position n owns the DataTable column named
    /// ActionColumn{n}.
    /// </summary>
    private List<DynamicActionColumn> ActionColumns = new();

    /// <summary>
    /// Maps generated stacked-column names such as _GroupColumn0 to their group so
    /// StackedHeaderRenderer can style them.
    /// </summary>
    private Dictionary<string, DynamicGridColumnGroup> ColumnGroupMap = new();

    /// <summary>
    /// Summary columns collected while loading columns and bound to the single table summary row.
    /// </summary>
    private readonly ObservableCollection<ISummaryColumn> Summaries = new();
    /// <summary>
    /// Links each DataRow of the current table to its CoreRow. Lookups by DataRow are direct;
    /// lookups by CoreRow scan every entry.
    /// </summary>
    private Dictionary<DataRow, CoreRow> _rowMap = new();

    /// <summary>
    /// Current cell-edit session, created lazily by EnsureEditingObject and cleared when an edit
    /// ends or is cancelled, or after a checkbox value is committed.
    /// </summary>
    protected DirectEditingObject? _editingObject;

    public DynamicGridGridUIComponent()
    {
        // Parent refills this menu each time it opens.
        ColumnsMenu = new ContextMenu();
        ColumnsMenu.Opened += ColumnsMenu_ContextMenuOpening;

        DataGrid = new SfDataGrid();
        // Registered by type name so LoadDataColumn can pick it through FilterRowEditorType.
        DataGrid.FilterRowCellRenderers.Add(nameof(GridFilterRowTextBoxRendererExt),
            new GridFilterRowTextBoxRendererExt());

        DataGrid.VerticalAlignment = VerticalAlignment.Stretch;
        DataGrid.HorizontalAlignment = HorizontalAlignment.Stretch;
        DataGrid.HeaderContextMenu = ColumnsMenu;
        DataGrid.CellTapped += DataGrid_CellTapped;
        DataGrid.CellDoubleTapped += DataGrid_CellDoubleTapped;
        DataGrid.SelectionChanging += DataGrid_SelectionChanging;
        DataGrid.SelectionChanged += DataGrid_SelectionChanged;

        // Starts with extended row selection; OptionsChanged later picks Extended or Single from
        // MultiSelect, and the SelectionUnit property can switch to cell selection.
        DataGrid.SelectionMode = GridSelectionMode.Extended;
        DataGrid.SelectionUnit = GridSelectionUnit.Row;
        DataGrid.CanMaintainScrollPosition = true;
        DataGrid.SummaryCalculationUnit = SummaryCalculationUnit.AllRows;
        DataGrid.LiveDataUpdateMode = LiveDataUpdateMode.AllowDataShaping;
        DataGrid.NavigationMode = NavigationMode.Row;
        // Editing stays off until OptionsChanged finds Parent in direct-edit mode.
        DataGrid.AllowEditing = false;
        DataGrid.EditTrigger = EditTrigger.OnTap;
        DataGrid.BorderBrush = new SolidColorBrush(Colors.Gray);
        DataGrid.BorderThickness = new Thickness(0.75);
        DataGrid.Background = new SolidColorBrush(Colors.DimGray);
        // Columns come only from RefreshColumns; generated columns would otherwise appear for
        // every DataTable column, including the ActionColumn{n} ones.
        DataGrid.AutoGenerateColumns = false;
        DataGrid.ColumnSizer = GridLengthUnitType.AutoLastColumnFill;
        // Selection colours come from the overridable brush hooks, falling back to the shared
        // defaults when a hook returns null.
        DataGrid.SelectionForegroundBrush = GetCellSelectionForegroundBrush() ?? DynamicGridUtils.SelectionForeground;
        DataGrid.RowSelectionBrush = GetCellSelectionBackgroundBrush() ?? DynamicGridUtils.SelectionBackground;

        // Dragging
        DataGrid.AllowDraggingRows = false;
        // Plain WPF drag events reach Parent only when DragTarget is set; row drags inside the
        // grid go through RowDragDropController, whose handlers OptionsChanged attaches.
        DataGrid.Drop += DataGrid_Drop;
        DataGrid.DragOver += DataGrid_DragOver;
        // The drag template builds no content, so dragged rows get no preview.
        DataGrid.RowDragDropTemplate = TemplateGenerator.CreateDataTemplate(() => null);
        DataGrid.RowDropIndicatorMode = DropIndicatorMode.Line;
        // A controller is created only if the grid has none; OptionsChanged relies on it being
        // non-null.
        DataGrid.RowDragDropController ??= new GridRowDragDropController();

        DataGrid.CurrentCellBorderThickness = new Thickness(0);

        DataGrid.EnableDataVirtualization = true;
        DataGrid.RowHeight = 30;
        // QueryRowHeight lets rows grow past RowHeight when auto-fit content needs it.
        DataGrid.QueryRowHeight += DataGrid_QueryRowHeight;
        DataGrid.HeaderRowHeight = 30;
        DataGrid.MouseLeftButtonUp += DataGrid_MouseLeftButtonUp;
        DataGrid.MouseRightButtonUp += DataGrid_MouseRightButtonUp;
        DataGrid.KeyUp += DataGrid_KeyUp;
        DataGrid.PreviewGotKeyboardFocus += DataGrid_PreviewGotKeyboardFocus;

        DataGrid.CurrentCellBeginEdit += DataGrid_CurrentCellBeginEdit;
        DataGrid.CurrentCellEndEdit += DataGrid_CurrentCellEndEdit;
        DataGrid.PreviewKeyUp += DataGrid_PreviewKeyUp;

        DataGrid.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Visible);

        DataGrid.FilterChanged += DataGrid_FilterChanged;

        // Filter popups offer both checkbox and advanced filtering but hide the sort options.
        var filterStyle = new Style(typeof(GridFilterControl));
        filterStyle.Setters.Add(new Setter(GridFilterControl.FilterModeProperty, FilterMode.Both));
        filterStyle.Setters.Add(new Setter(GridFilterControl.SortOptionVisibilityProperty, Visibility.Collapsed));
        DataGrid.FilterPopupStyle = filterStyle;
        DataGrid.CellToolTipOpening += DataGrid_CellToolTipOpening;
        DataGrid.SizeChanged += DataGrid_SizeChanged;
        // The custom selection controller routes Escape to CancelEdit.
        DataGrid.SelectionController = new GridSelectionControllerExt(DataGrid, this);
    }

    public (CoreRow, DynamicColumnBase)[] SelectedCells => GetSelectedCells();
    /// <summary>
    /// Walks the grid's selected cells, keeping only cells whose row data is a DataRowView mapped
    /// in _rowMap and whose column index resolves through ColumnList.
    /// </summary>
    private (CoreRow, DynamicColumnBase)[] GetSelectedCells()
    {
        List<(CoreRow, DynamicColumnBase)> result = new();
        foreach (var cellInfo in DataGrid.SelectionController.SelectedCells)
        {
            if (cellInfo.RowData is not DataRowView src) continue;

            var row = GetRow(src.Row);
            if (row == null) continue;
            if (GetColumn(DataGrid.Columns.IndexOf(cellInfo.Column)) is { } column)
            {
                result.Add((row, column));
            }
        }

        return result.ToArray();
    }

    public CoreRow[] SelectedRows
    {
        get => GetSelectedRows();
        set => SetSelectedRows(value);
    }

    /// <summary>
    /// Turns the selected DataRowViews back into CoreRows in the grid's selection order, dropping
    /// rows without a mapping.
    /// </summary>
    private CoreRow[] GetSelectedRows()
    {
        List<CoreRow> result = new();
        foreach (var item in DataGrid.SelectedItems)
        {
            if (item is not DataRowView src) continue;

            var row = GetRow(src.Row);
            if (row == null) continue;
            result.Add(row);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Replaces the selection. Each CoreRow's DataRow is found by scanning _rowMap, only the first
    /// row is used when MultiSelect is off, and a DataRow is selected only if it is among the
    /// view's records, so rows filtered out of the view stay unselected.
    /// </summary>
    private void SetSelectedRows(CoreRow[] rows)
    {
        DataGrid.SelectedItems.Clear();
        if (DataGridItems == null) return;
        var src = rows.Select(x => _rowMap.FirstOrDefault(y => x == y.Value).Key);
        if (!Parent!.Options.MultiSelect)
        {
            src = src.Take(1);
        }

        foreach (var row in src)
        {
            var rec = DataGrid.View?.Records.FirstOrDefault(x => (x.Data as DataRowView)?.Row == row);
            if (rec?.Data is DataRowView rowView)
            {
                DataGrid.SelectedItems.Add(rowView);
            }
        }
    }

    /// <summary>
    /// Builds arguments for Parent.BeforeSelection and cancels the grid's change when the parent
    /// sets Cancel.
    /// </summary>
    private void DataGrid_SelectionChanging(object? sender, GridSelectionChangingEventArgs e)
    {
        var args = new DynamicGridSelectionChangingEventArgs();
        // Added and removed cells are filled in only for cell selection; in row selection the
        // arguments carry no cells.
        if ((int)SelectionUnit == (int)System.Windows.Controls.DataGridSelectionUnit.Cell)
        {
            foreach (var ci in e.AddedItems.OfType<GridCellInfo>())
            {
                if (ci.RowData is not DataRowView src) continue;

                var row = GetRow(src.Row);
                if (row == null) continue;
                if (GetColumn(DataGrid.Columns.IndexOf(ci.Column)) is { } column)
                {
                    args.AddedCells.Add((row, column));
                }
            }

            foreach (var ci in e.RemovedItems.OfType<GridCellInfo>())
            {
                if (ci.RowData is not DataRowView src) continue;

                var row = GetRow(src.Row);
                if (row == null) continue;
                if (GetColumn(DataGrid.Columns.IndexOf(ci.Column)) is { } column)
                {
                    args.RemovedCells.Add((row, column));
                }
            }
        }

        Parent.BeforeSelection(args);
        if (args.Cancel)
        {
            e.Cancel = true;
        }
    }

    private void DataGrid_SelectionChanged(object? sender, GridSelectionChangedEventArgs e)
    {
        // Property DataGrid.SelectedRows updates after this even fires, wait for SelectedRows to actually Select Items
        if (Parent!.IsReady && !Parent.IsRefreshing) {
            // Changes made while Parent is not ready or is refreshing are not reported.
            StartTimer();
        }
    }

    /// <summary>
    /// Delays the selection report by 200 ms; each tick disables the timer again, so one start
    /// leads to one SelectItems call.
    /// </summary>
    DispatcherTimer? clicktimer;
    
    /// <summary>
    /// True while keyboard focus is in a filter control; mouse-up on data rows skips the selection
    /// timer while it is set.
    /// </summary>
    bool bFilterVisible;
    
    /// <summary>
    /// The timer is created on first use. Its tick reads SelectedRows only when it fires, after the
    /// grid has updated its selected items, and hands them to Parent.SelectItems.
    /// </summary>
    void StartTimer()
    {
        if (clicktimer == null)
        {
            clicktimer = new DispatcherTimer();
            clicktimer.Interval = TimeSpan.FromMilliseconds(200);
            clicktimer.Tick += (o, e) =>
            {
                clicktimer.IsEnabled = false;
                Parent!.SelectItems(SelectedRows);
            };
        }

        clicktimer.IsEnabled = true;

    }

    /// <summary>
    /// Cancels a selection report that is still pending, such as the one started by the first click
    /// of a double-click.
    /// </summary>
    void StopTimer()
    {
        if (clicktimer != null)
        {
            clicktimer.IsEnabled = false;
        }
    }

    /// <summary>
    /// Returns CoreRows in the view's current record order, so grid-side filtering is reflected; an
    /// empty array when no table is loaded.
    /// </summary>
    public CoreRow[] GetVisibleRows()
    {
        var src = DataGrid.ItemsSource;
        var result = new List<CoreRow>();
        if (DataGridItems == null)
            return Array.Empty<CoreRow>();
        foreach (var view in DataGrid.View.Records
                     .Select(x => x.Data as DataRowView)
                     .ToList()
                    )
        {
            var row = GetRow(view.Row);
            if (row is not null)
                result.Add(row);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Resolves a grid row index, which also counts header and filter rows, to its record and then
    /// its CoreRow; null for non-record rows or when no table is loaded.
    /// </summary>
    protected ObmeLor.Core.CoreRow? GetRowFromIndex(int rowIndex)
    {
        if (Syncfusion.UI.Xaml.Grid.Helpers.SelectionHelper.GetRecordAtRowIndex(DataGrid, rowIndex) is not DataRowView
            src || DataGridItems == null)
            return null;
        return GetRow(src.Row);
    }

    private CoreRow? GetRow(DataRow row)
    {
        return _rowMap.GetValueOrDefault(row);
    }

    /// <summary>
    /// Resolves the point under the mouse to a visible column; if a column is found, Parent opens
    /// the column menu, flagged as a header click when the row is not a record row (record index
    /// -1).
    /// </summary>
    private void DataGrid_MouseRightButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!DataGrid.IsEnabled) return;
        var VC = GridHelper.GetVisualContainer(DataGrid);
        var rc = VC.PointToCellRowColumnIndex(e.GetPosition(VC), false);
        var index = GridIndexResolver.ResolveToGridVisibleColumnIndex(DataGrid, rc.ColumnIndex);
        if (GetColumn(index) is { } column)
        {
            var header = GridIndexResolver.ResolveToRecordIndex(DataGrid, rc.RowIndex) == -1;
            Parent!.OpenColumnMenu(column, header);
        }
    }

    /// <summary>
    /// A left click on a header row runs an action column with no rows; a click elsewhere starts
    /// the selection timer unless a filter control has focus.
    /// </summary>
    private void DataGrid_MouseLeftButtonUp(object? sender, MouseButtonEventArgs e)
    {
        if (!DataGrid.IsEnabled) return;
        var VC = GridHelper.GetVisualContainer(DataGrid);
        var rc = VC.PointToCellRowColumnIndex(e.GetPosition(VC), false);
        var index = GridIndexResolver.ResolveToGridVisibleColumnIndex(DataGrid, rc.ColumnIndex);
        // Header rows come first, so with two stacked header rows, indices 0 and 1 are stacked
        // headers and 2 is the column header, and any index below 3 counts as a header click.
        if (rc.RowIndex < DataGrid.StackedHeaderRows.Count + 1)
        {
            if (GetColumn(index) is DynamicActionColumn ac)
            {
                Parent!.ExecuteActionColumn(ac, null);
            }
        }
        else if (!bFilterVisible)
        {
            StartTimer();
        }
    }

    /// <summary>
    /// A tap on an action column runs it on the current selection, with right taps running only
    /// menu columns; taps on other columns report selection through the timer.
    /// </summary>
    private void DataGrid_CellTapped(object? sender, GridCellTappedEventArgs e)
    {
        if (!DataGrid.IsEnabled) return;
        if (GetColumn(e.RowColumnIndex.ColumnIndex) is DynamicActionColumn ac)
        {
            if (e.ChangedButton == MouseButton.Left ||
                (e.ChangedButton == MouseButton.Right && ac is DynamicMenuColumn))
            {
                Parent!.ExecuteActionColumn(ac, SelectedRows);
            }
        }
        else
        {
            StartTimer();
        }
    }

    private void DataGrid_KeyUp(object? sender, KeyEventArgs e)
    {
        if (!Equals(sender, DataGrid)) return;
        Parent?.HandleKey(e);
    }

    /// <summary>
    /// Tracks whether focus is in a GridFilterControl. Focus moving elsewhere leaves the flag
    /// unchanged; only the grid or its ScrollViewer clears it, and clearing it reports the current
    /// selection to Parent.
    /// </summary>
    private void DataGrid_PreviewGotKeyboardFocus(object? sender, KeyboardFocusChangedEventArgs e)
    {
        var oldVal = bFilterVisible;
        if (e.NewFocus is GridFilterControl)
        {
            bFilterVisible = true;
        }
        else if (e.NewFocus is ScrollViewer || e.NewFocus is SfDataGrid)
        {
            bFilterVisible = false;
        }

        if (oldVal && !bFilterVisible)
        {
            Parent!.SelectItems(SelectedRows);
        }

    }

    /// <summary>
    /// Cancels the pending single-click report, then passes the row and column under the pointer to
    /// Parent; either may be null.
    /// </summary>
    private void DataGrid_CellDoubleTapped(object? sender, GridCellDoubleTappedEventArgs e)
    {
        StopTimer();
        Parent!.DoubleClickCell(GetRowFromIndex(e.RowColumnIndex.RowIndex),
            GetColumn(e.RowColumnIndex.ColumnIndex));
    }

    /// <summary>
    /// Row 0 is left to the grid. Other rows take RowHeight unless auto-fit over the non-excluded
    /// columns needs more: with RowHeight 30, an auto-fit height of 45 gives 45 and one of 20 gives
    /// 30.
    /// </summary>
    private void DataGrid_QueryRowHeight(object? sender, QueryRowHeightEventArgs e)
    {
        if (e.RowIndex > 0)
        {
            e.Height = DataGrid.RowHeight;
            if (DataGrid.GridColumnSizer.GetAutoRowHeight(e.RowIndex, gridRowResizingOptions, out var height))
            {
                if (height > DataGrid.RowHeight)
                {
                    e.Height = height;
                }
            }

            e.Handled = true;
        }
    }

    /// <summary>
    /// Parent refills the menu from scratch each time it opens.
    /// </summary>
    private void ColumnsMenu_ContextMenuOpening(object? sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;

        menu.Items.Clear();
        Parent!.LoadColumnsMenu(menu);
    }

    /// <summary>
    /// Columns are resized on size changes only once Parent is ready and not refreshing, using the
    /// new size minus 2 in each dimension.
    /// </summary>
    private void DataGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Parent?.IsReady == true && !Parent.IsRefreshing) ResizeColumns(DataGrid, e.NewSize.Width-2, e.NewSize.Height-2);
    }

    /// <summary>
    /// Counts the view's records, which exclude rows filtered in the grid, and falls back to the
    /// parent data's row count when there is no view.
    /// </summary>
    private void UpdateRecordCount()
    {
        int count = DataGrid.View?.Records.Count ?? Parent!.Data!.Rows.Count;
        Parent!.UpdateRecordCount(count);

    }

    /// <summary>
    /// Action columns with a ToolTip function get a template built for the hovered row; data
    /// columns show their editor's ToolTip text. Other columns keep the default tooltip.
    /// </summary>
    private void DataGrid_CellToolTipOpening(object? sender, GridCellToolTipOpeningEventArgs e)
    {
        var rc = e.RowColumnIndex;
        var column = GetColumn(rc.ColumnIndex);
        if (column is DynamicActionColumn ac)
        {
            if (ac.ToolTip is not { } toolTip) return;
            rc = e.RowColumnIndex;
            var row = GetRowFromIndex(rc.RowIndex);
            e.ToolTip.Template = TemplateGenerator.CreateControlTemplate(typeof(ToolTip), () => toolTip(ac, row!));
        }
        else if (column is DynamicGridColumn gridColumn)
        {
            e.ToolTip.Content = gridColumn.Editor.ToolTip;
        }
    }

    /// <summary>
    /// Passes row.Index + 1 to the resolver and scrolls to the resulting row at column 0.
    /// </summary>
    public void ScrollIntoView(CoreRow row)
    {
        var newindex = GridIndexResolver.ResolveToRowIndex(DataGrid, row.Index + 1);
        DataGrid.ScrollInView(new RowColumnIndex(newindex, 0));
    }


    int IDynamicGridUIComponent.DesiredWidth()
    {
        return this.DesiredWidth();
    }

    /// <summary>
    /// Applies the parent's options to the grid. Returns true only when direct-edit mode changed
    /// while columns exist, because LoadDataColumn fixes each column's editing flag and cell style
    /// from that mode when the column is loaded.
    /// </summary>
    public bool OptionsChanged()
    {
        ColumnsMenu.Visibility = Parent!.Options.SelectColumns ? Visibility.Visible : Visibility.Hidden;

        var newDirect = Parent.IsDirectEditMode();
        var directChanged = false;

        // Entering direct edit switches to cell navigation with editing on; leaving it restores
        // row navigation.
        if (DataGrid.AllowEditing != newDirect)
        {
            DataGrid.NavigationMode = newDirect ? NavigationMode.Cell : NavigationMode.Row;
            DataGrid.AllowEditing = newDirect;
            directChanged = true;
        }

        // The filter row appears only when the option is on and Parent allows filtering.
        DataGrid.FilterRowPosition = Parent.Options.FilterRows && Parent.CanFilter() ? FilterRowPosition.Top : FilterRowPosition.None;

        // Checking AllowDraggingRows first means the DragStart and DragOver handlers are attached
        // once when dragging turns on and detached once when it turns off, however often this
        // runs.
        if (Parent.Options.DragSource || Parent.Options.ReorderRows)
        {
            if (!DataGrid.AllowDraggingRows)
            {
                DataGrid.AllowDraggingRows = true;
                DataGrid.RowDragDropController!.DragStart += RowDragDropController_DragStart;
                DataGrid.RowDragDropController.DragOver += RowDragDropController_DragOver;
            }
        }
        else
        {
            if (DataGrid.AllowDraggingRows)
            {
                DataGrid.AllowDraggingRows = false;
                DataGrid.RowDragDropController!.DragStart -= RowDragDropController_DragStart;
                DataGrid.RowDragDropController.DragOver -= RowDragDropController_DragOver;
            }
        }

        // The same pattern for drops, keyed on AllowDrop.
        if (Parent.Options.DragTarget || Parent.Options.ReorderRows)
        {
            if (!DataGrid.AllowDrop)
            {
                DataGrid.AllowDrop = true;
                DataGrid.RowDragDropController!.Drop += RowDragDropController_Drop;
                DataGrid.RowDragDropController.Dropped += RowDragDropController_Dropped;
            }
        }
        else
        {
            if (DataGrid.AllowDrop)
            {
                DataGrid.AllowDrop = false;
                DataGrid.RowDragDropController!.Drop -= RowDragDropController_Drop;
                DataGrid.RowDragDropController.Dropped -= RowDragDropController_Dropped;
            }
        }

        DataGrid.SelectionMode = Parent.Options.MultiSelect ? GridSelectionMode.Extended : GridSelectionMode.Single;

        return directChanged && DataGrid.Columns.Count > 0;
    }
    
    /// <summary>
    /// Adds a predicate to the grid column whose mapping name matches case-insensitively after '.'
    /// becomes '_', so "Job.Number" matches "JOB_NUMBER". Blank values and unmatched names are
    /// ignored. Marking the column Programmatic lets GridFilterRowTextBoxRendererExt show the
    /// value.
    /// </summary>
    public void AddVisualFilter(string column,string value,FilterType filtertype = FilterType.Contains)
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        var gridColumn = DataGrid.Columns.FirstOrDefault(x => string.Equals(x.MappingName?.ToUpper(), column?.Replace(".","_").ToUpper()));
        if (gridColumn is not null)
        { 
            gridColumn.FilterPredicates.Add(new FilterPredicate(){ FilterType = filtertype,FilterValue = value});
            gridColumn.FilteredFrom = FilteredFrom.Programmatic;
        }
    }

    /// <summary>
    /// Builds one row predicate per filtered column for Parent. Data columns AND their converted
    /// grid predicates with the column's custom filter, using either alone when the other is
    /// absent; action columns contribute only a custom filter, keyed by mapping name. Columns with
    /// neither are left out.
    /// </summary>
    public List<System.Tuple<string, Func<ObmeLor.Core.CoreRow, bool>>> GetFilterPredicates()
    {
        var result = new List<Tuple<string, Func<ObmeLor.Core.CoreRow, bool>>>();
        foreach (var GC in DataGrid.Columns)
        {
            var index = DataGrid.Columns.IndexOf(GC);
            // Relies on ColumnList staying parallel to DataGrid.Columns.
            var column = ColumnList[index];
            var filter = Parent!.GetColumnFilter(column);

            if (column is DynamicGridColumn gc)
            {

                Func<ObmeLor.Core.CoreRow, bool>? func = DynamicGridGridUIComponentExtension.ConvertColumnPredicates(gc, GC.FilterPredicates);
                if (filter is not null)
                {
                    var oldPred = func;
                    if (oldPred != null)
                    {
                        func = (row) =>
                        {
                            return oldPred(row) && filter.FilterRow(row);
                        };
                    }
                    else
                    {
                        func = filter.FilterRow;
                    }
                }
                if (func is not null)
                {
                    result.Add(new Tuple<string, Func<ObmeLor.Core.CoreRow, bool>>(gc.ColumnName, func));
                }
            }
            else
            {
                if (column is DynamicActionColumn && filter is not null)
                {
                    result.Add(new Tuple<string, Func<ObmeLor.Core.CoreRow, bool>>(GC.MappingName,filter.FilterRow));
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Saves the column's predicates in serialized form, or forgets them when the filter is
    /// cleared, then notifies Parent and updates the record count.
    /// </summary>
    private void DataGrid_FilterChanged(object o, GridFilterEventArgs e)
    {
        if (e.FilterPredicates == null)
        {
            if (_filterpredicates.ContainsKey(e.Column.MappingName))
            {
                _filterpredicates.Remove(e.Column.MappingName);
            }
        }
        else
        {
            _filterpredicates[e.Column.MappingName] = Serialization.Serialize(e.FilterPredicates, true);
        }

        Parent!.UIFilterChanged(this);
        UpdateRecordCount();
    }

    /// <summary>
    /// Overridable selection brushes. The constructor falls back to the shared defaults when they
    /// return null; BeforeRefresh assigns the result as it is.
    /// </summary>
    protected virtual Brush? GetCellSelectionForegroundBrush()
    {
        return DynamicGridUtils.SelectionForeground;
    }

    protected virtual Brush? GetCellSelectionBackgroundBrush()
    {
        return DynamicGridUtils.SelectionBackground;
    }

    /// <summary>
    /// Per-cell style hooks called through the CellStyleConverter instances; returning null keeps
    /// the binding's default, which is a light yellow or white smoke background in direct-edit
    /// mode.
    /// </summary>
    protected virtual Brush? GetCellBackground(CoreRow row, DynamicColumnBase column)
    {
        return null;
    }

    protected virtual Brush? GetCellForeground(CoreRow row, DynamicColumnBase column)
    {
        return null;
    }

    protected virtual double? GetCellFontSize(CoreRow row, DynamicColumnBase column)
    {
        return null;
    }

    protected virtual FontStyle? GetCellFontStyle(CoreRow row, DynamicColumnBase column)
    {
        return null;
    }

    protected virtual FontWeight? GetCellFontWeight(CoreRow row, DynamicColumnBase column)
    {
        return null;
    }

    /// <summary>
    /// AddCellStyleConverters and LoadDataColumn add setters to the returned style, so each call
    /// here builds a new one.
    /// </summary>
    protected virtual Style GetCellStyle(DynamicColumnBase column)
    {
        return new Style(typeof(GridCell));
    }

    /// <summary>
    /// Grey header with black 12-point text; action column headers drop the border and keep a
    /// 1-pixel right and bottom margin.
    /// </summary>
    protected virtual Style GetHeaderCellStyle(DynamicColumnBase column)
    {
        var result = new Style(typeof(GridHeaderCellControl));

        result.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
        result.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
        result.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        
        if (column is DynamicActionColumn ac)
        {
            result.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
            result.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0,0,1,1)));
            // An image column with blank header text shows its image instead; Image is called with
            // a null row, and nothing is added when it returns null.
            if (column is DynamicImageColumn i && i.HeaderText.IsNullOrWhiteSpace() && i.Image?.Invoke(null) is {} image)
            {
                result.AddSetter(Control.PaddingProperty, new Thickness(4));
                result.AddSetter(ContentControl.ContentTemplateProperty,
                    TemplateGenerator.CreateDataTemplate(() => new System.Windows.Controls.Image()
                    {
                        Source = image
                    }));
            }
            
            // Vertical headers with text use the application's VerticalColumnHeader template; a
            // missing resource key gives a null template.
            if (ac.VerticalHeader && !ac.HeaderText.IsNullOrWhiteSpace())
            {
                result.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
                result.Setters.Add(new Setter(Control.TemplateProperty, Application.Current.Resources["VerticalColumnHeader"] as ControlTemplate));
            }
        }

        return result;
    }

    /// <summary>
    /// Style for a column group's stacked header cell, applied per cell by StackedHeaderRenderer.
    /// </summary>
    protected virtual Style GetColumnGroupHeaderCellStyle(DynamicGridColumnGroup group)
    {
        var result = new Style(typeof(GridStackedHeaderCellControl));

        result.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
        result.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
        result.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        result.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0, 0)));
        result.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(0,0,1,1)));

        return result;
    }

    protected virtual Style GetSummaryRowStyle()
    {
        return new Style(typeof(TableSummaryRowControl));
    }

    /// <summary>
    /// Summary alignment follows the column: data columns use the alignment a double value gets,
    /// text action columns use their own alignment, and all other columns align right.
    /// </summary>
    protected virtual Style GetSummaryCellStyle(DynamicColumnBase column)
    {
        var result = new Style(typeof(GridTableSummaryCell));

        result.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
        result.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
        if (column is DynamicGridColumn dynamicColumn)
        {
            result.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, dynamicColumn.HorizontalAlignment(typeof(double))));
        }
        else if (column is DynamicTextColumn textColumn)
        {
            result.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,
                DynamicGridUtils.HorizontalAlignment(textColumn.Alignment, typeof(string))));
        }
        else
        {
            result.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Right));
        }
        result.Setters.Add(new Setter(Control.BorderBrushProperty, new SolidColorBrush(Colors.Gray)));
        result.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0, 0, 0.75, 0)));
        result.Setters.Add(new Setter(Control.FontSizeProperty, 12.0));
        result.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.DemiBold));


        return result;
    }

    /// <summary>
    /// Adds background, foreground, font size, style and weight setters, each a multi-binding over
    /// the row view and the column's own value. Including the column value makes WPF run the
    /// converter again when that cell changes; WrapConverter passes only the first value, the row
    /// view, on to the converter.
    /// </summary>
    private void AddCellStyleConverters(Style cellstyle, DynamicColumnBase column, string sColName)
    {
        cellstyle.Setters.Add(new Setter(Control.BackgroundProperty,
            CellBackgroundConverter!
                .WrapConverter(x => x[0])
                .CreateMultiBinding(null, new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue))
                .AddBinding(new Binding("."))
                .AddBinding(new Binding(sColName))));
        cellstyle.Setters.Add(new Setter(Control.ForegroundProperty,
            CellForegroundConverter!
                .WrapConverter(x => x[0])
                .CreateMultiBinding(null, new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue))
                .AddBinding(new Binding("."))
                .AddBinding(new Binding(sColName))));
        cellstyle.Setters.Add(new Setter(Control.FontSizeProperty,
            CellFontSizeConverter!
                .WrapConverter(x => x[0])
                .CreateMultiBinding(null, new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue))
                .AddBinding(new Binding("."))
                .AddBinding(new Binding(sColName))));
        cellstyle.Setters.Add(new Setter(Control.FontStyleProperty,
            CellFontStyleConverter!
                .WrapConverter(x => x[0])
                .CreateMultiBinding(null, new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue))
                .AddBinding(new Binding("."))
                .AddBinding(new Binding(sColName))));
        cellstyle.Setters.Add(new Setter(Control.FontWeightProperty,
            CellFontWeightConverter!
                .WrapConverter(x => x[0])
                .CreateMultiBinding(null, new DynamicGridCellStyleParameters(column, DependencyProperty.UnsetValue))
                .AddBinding(new Binding("."))
                .AddBinding(new Binding(sColName))));
    }

    /// <summary>
    /// Bounds-checked lookup; indices outside ColumnList, such as -1, give null.
    /// </summary>
    protected DynamicColumnBase? GetColumn(int index)
    {
        if (index < 0 || index >= ColumnList.Count)
            return null;
        return ColumnList[index];
    }

    /// <summary>
    /// Rebuilds one stacked header row per grouping. Groups within a row are clamped to start no
    /// earlier than one past the previous group's end: after a group over columns 1 to 3, a group
    /// asking for 2 to 4 covers only column 4. A missing or earlier end column makes the group
    /// cover just its start column.
    /// </summary>
    private void LoadStackedHeaders(DynamicGridColumnGroupings groupings)
    {
        DataGrid.StackedHeaderRows.Clear();
        ColumnGroupMap.Clear();

        var groupsCreated = 0;
        foreach (var grouping in groupings)
        {
            var row = new StackedHeaderRow();
            var lastEndColumn = 0;
            foreach (var group in grouping.Groups)
            {
                var startIndex = Math.Max(lastEndColumn, ColumnList.IndexOf(group.StartColumn));
                var endIndex = Math.Max(startIndex, ColumnList.IndexOf(group.EndColumn));

                if (endIndex < startIndex)
                {
                    lastEndColumn = endIndex + 1;
                    continue;
                }

                // Child columns are the grid columns in the inclusive range, their mapping names
                // joined with commas.
                var columns = Enumerable.Range(startIndex, endIndex - startIndex + 1)
                    .Select(i => DataGrid.Columns[i])
                    .ToArray();

                // Names are numbered across all groupings, so each key added to ColumnGroupMap is
                // unique.
                var groupName = $"_GroupColumn{groupsCreated}";

                var stacked = new StackedColumn()
                {
                    HeaderText = group.Header,
                    ChildColumns = string.Join(',', columns.Select(x => x.MappingName)),
                    MappingName = groupName
                };
                
                ColumnGroupMap.Add(groupName, group);
                
                groupsCreated++;

                row.StackedColumns.Add(stacked);
                lastEndColumn = endIndex + 1;
            }

            DataGrid.StackedHeaderRows.Add(row);
        }

        // The stacked-header renderer is replaced whenever a grouping exists; removing it first
        // keeps the Add from meeting an existing key.
        if (groupings.Count > 0)
        {
            DataGrid.CellRenderers.Remove("StackedHeader");
            DataGrid.CellRenderers.Add("StackedHeader", new StackedHeaderRenderer(this));
        }
    }

    /// <summary>
    /// Applies GetColumnGroupHeaderCellStyle to each stacked header cell whose mapping name is in
    /// ColumnGroupMap before the base renderer initializes it.
    /// </summary>
    private class StackedHeaderRenderer : GridStackedHeaderCellRenderer
    {
        private readonly DynamicGridGridUIComponent _grid;

        public StackedHeaderRenderer(DynamicGridGridUIComponent grid)
        {
            _grid = grid;
        }

        public override void OnInitializeEditElement(DataColumnBase dataColumn, GridStackedHeaderCellControl uiElement,
            object dataContext)
        {
            if (dataContext is StackedColumn stacked
                && _grid.ColumnGroupMap.TryGetValue(stacked.MappingName, out var group))
            {
                uiElement.Style = _grid.GetColumnGroupHeaderCellStyle(group);
            }

            base.OnInitializeEditElement(dataColumn, uiElement, dataContext);
        }
    }


    /// <summary>
    /// Column widths are computed from the given size and applied later through the dispatcher,
    /// with negative results clamped to 0. Nothing is done without parent data or with a width of 0
    /// or less.
    /// </summary>
    private void ResizeColumns(SfDataGrid grid, double width, double height)
    {
        if (Parent!.Data is null || width <= 0) return;

        grid.Dispatcher.BeginInvoke(() =>
        {
            foreach (var (i, actualWidth) in this.CalculateColumnSizes(width, true))
            {
                DataGrid.Columns[i].Width = Math.Max(0, actualWidth);
            }

        });
    }

    /// <summary>
    /// Returns the style from the supplied function for every summary row.
    /// </summary>
    public class SummaryRowStyleSelector : StyleSelector
    {

        private readonly Func<Style> selector;

        public SummaryRowStyleSelector(Func<Style> selector)
        {
            this.selector = selector;
        }

        public override Style SelectStyle(object? item, DependencyObject? container)
        {
            return selector();
        }
    }

    /// <summary>
    /// Resolves the summary cell's column index through GetColumn and returns null for unknown
    /// columns.
    /// </summary>
    public class SummaryCellStyleSelector : StyleSelector
    {
        private readonly DynamicGridGridUIComponent parent;
        private readonly Func<DynamicColumnBase, Style> selector;

        public SummaryCellStyleSelector(DynamicGridGridUIComponent parent, Func<DynamicColumnBase, Style> selector)
        {
            this.parent = parent;
            this.selector = selector;
        }

        public override Style? SelectStyle(object item, DependencyObject container)
        {
            var cell = container as GridTableSummaryCell;
            if (parent.GetColumn(cell.ColumnBase.ColumnIndex) is not { } column) return null;

            return selector(column);
        }
    }

    /// <summary>
    /// Configures a column's filter row. Filterable columns get the filter background, instant
    /// value filtering with Contains matching and blanks allowed, and sorting only when requested
    /// and Parent.CanSort() is true. Other columns get a disabled grey textbox and no sorting.
    /// </summary>
    private void ApplyFilterStyle(GridColumn column, bool filtering, bool allowSorting)
    {
        var style = new Style();

        if (filtering)
        {
            style.Setters.Add(new Setter(Control.BackgroundProperty, DynamicGridUtils.FilterBackground));
            column.ImmediateUpdateColumnFilter = true;
            column.ColumnFilter = ColumnFilter.Value;
            column.FilterRowCondition = FilterRowCondition.Contains;
            column.FilterRowOptionsVisibility = Visibility.Collapsed;
            column.AllowBlankFilters = true;
            column.AllowSorting = allowSorting && Parent!.CanSort();
        }
        else
        {
            style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
            style.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
            column.ColumnFilter = ColumnFilter.Value;
            column.AllowSorting = false;
            column.FilterRowEditorType = "TextBox";
            column.FilterRowOptionsVisibility = Visibility.Collapsed;
        }

        column.FilterRowCellStyle = style;
    }

    /// <summary>
    /// A custom column filter changed, so all parent rows are reloaded through FilterRow before
    /// Parent is notified.
    /// </summary>
    private void Filter_FilterChanged(IDynamicGridColumnFilter filter)
    {
        AddRows(Parent!.Data!.Rows, true);
        Parent.UIFilterChanged(this);
    }

    /// <summary>
    /// Keeps a row only if every column's custom filter accepts it; columns without a filter accept
    /// all rows. These filters run when rows enter the DataTable, apart from the grid's own
    /// predicates.
    /// </summary>
    private bool FilterRow(CoreRow row)
    {
        foreach (var column in ColumnList)
        {
            var filter = Parent!.GetColumnFilter(column);
            if (filter is not null && !filter.FilterRow(row))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Puts a filter button beside the header content when filter rows are on, Parent allows
    /// filtering and the column has a custom filter.
    /// </summary>
    private void SetFilterUIButton(GridColumn gridColumn, DynamicColumnBase column)
    {
        if (!Parent!.Options.FilterRows || !Parent.CanFilter()) return;

        var filter = Parent.GetColumnFilter(column);
        if (filter is null) return;

        var vertical = column is DynamicActionColumn ac && ac.VerticalHeader && !ac.HeaderText.IsNullOrWhiteSpace();
        // The header alignment is read before being set to Stretch, so the content inside the
        // template keeps its original alignment while the button takes the auto-sized second
        // column.
        var horizontalAlignment = gridColumn.HorizontalHeaderContentAlignment;
        gridColumn.HorizontalHeaderContentAlignment = HorizontalAlignment.Stretch;
        gridColumn.HeaderTemplate = TemplateGenerator.CreateDataTemplate(() =>
        {
            var grid = new System.Windows.Controls.Grid();
            grid.AddColumn(GridUnitType.Star, 1);
            grid.AddColumn(GridUnitType.Auto, 1);

            var content = new ContentControl();
            content.HorizontalAlignment = horizontalAlignment;
            content.VerticalAlignment = VerticalAlignment.Center;
            content.SetBinding(ContentControl.ContentProperty, new Binding());
            grid.AddChild(content, 0, 0, 1, 1);

            var button = new DynamicGridColumnFilterUIButton(filter);
            grid.AddChild(button, 0, 1, 1, 1);

            // Vertical headers rotate the button 90 degrees and let the content stretch.
            if (vertical)
            {
                button.LayoutTransform = new RotateTransform(90);
                content.HorizontalAlignment = HorizontalAlignment.Stretch;
            }

            return grid;
        });
    }

    /// <summary>
    /// Custom summary aggregate whose Sum holds the supplied function's result over the CoreRows
    /// behind the summarized rows.
    /// </summary>
    private class InternalAggregate : ISummaryAggregate
    {
        public object Sum { get; set; }
        private readonly DynamicGridGridUIComponent _grid;
        private readonly DynamicGridCustomSummary.AggregateFunc _aggregate;

        public InternalAggregate(DynamicGridGridUIComponent grid, DynamicGridCustomSummary.AggregateFunc aggregate)
        {
            _grid = grid;
            _aggregate = aggregate;
        }

        public Action<IEnumerable, string, PropertyDescriptor?> CalculateAggregateFunc()
        {
            return CalculateAggregate;
        }

        private void CalculateAggregate(IEnumerable items, string propertyName, PropertyDescriptor? onColumn)
        {
            // Input that is not a sequence of DataRowViews is logged as a warning and leaves Sum
            // unchanged.
            if (items is not IEnumerable<DataRowView> list)
            {
                Logger.Send(LogType.Warning, string.Empty,
                    $"Attempting to calculate aggregate on invalid data type '{items.GetType()}'.");
                return;
            }

            // Rows without a mapping in _rowMap are dropped before the function sees them.
            Sum = _aggregate(list.Select(x =>
                _grid.GetRow(x.Row)).NotNull());
        }
    }

    /// <summary>
    /// Adds one summary row at the top holding all collected summary columns, only when there is at
    /// least one; the table-summary renderer is swapped for the aggregate renderer first.
    /// </summary>
    private void LoadSummaries()
    {
        if (Summaries.Any())
        {
            DataGrid.CellRenderers.Remove("TableSummary");
            DataGrid.CellRenderers.Add("TableSummary", new DynamicGridAggregateRenderer());

            DataGrid.TableSummaryRows.Add(new GridTableSummaryRow
            {
                ShowSummaryInRow = false,
                Position = TableSummaryRowPosition.Top,
                SummaryColumns = Summaries
            });
        }
    }

    /// <summary>
    /// Maps a column's summary to a grid summary column, or null for none or an unknown kind. Sum
    /// formats wrap the summary's format, so "N2" gives "{Sum:N2}"; double and int sums use the
    /// built-in aggregates, TimeSpan sums the duration aggregate, and other types set no summary
    /// type.
    /// </summary>
    private GridSummaryColumn? ConvertSummary(IDynamicGridSummary? summary)
    {
        switch (summary)
        {
            case DynamicGridSumSummary sum:
            {
                var summaryColumn = new GridSummaryColumn { Format = "{Sum:" + sum.Format + "}" };
                if (sum.AggregateType == typeof(double))
                {
                    summaryColumn.SummaryType = SummaryType.DoubleAggregate;
                }
                else if (sum.AggregateType == typeof(int))
                {
                    summaryColumn.SummaryType = SummaryType.Int32Aggregate;
                }
                else if (sum.AggregateType == typeof(TimeSpan))
                {
                    summaryColumn.SummaryType = SummaryType.Custom;
                    summaryColumn.CustomAggregate = new DynamicGridDurationAggregate();
                }

                return summaryColumn;
            }
            case DynamicGridCountSummary:
                return new GridSummaryColumn { Format = "{Count:N0}", SummaryType = SummaryType.CountAggregate };
            // Custom summaries run the supplied function through InternalAggregate and are
            // formatted through its Sum property.
            case DynamicGridCustomSummary custom:
                return new GridSummaryColumn
                {
                    Format = "{Sum:" + custom.Format + "}",
                    SummaryType = SummaryType.Custom,
                    CustomAggregate = new InternalAggregate(this, custom.Aggregate)
                };
            // Template summaries ignore the item and show the template's content.
            case DynamicGridTemplateSummary template:
                {
                    return new GridSummaryColumn
                    {
                        TemplateSelector = new FuncTemplateSelector((item, _) =>
                        {
                            return template.Template();
                        })

                    };
                }
            default:
                return null;
        }
    }

    /// <summary>
    /// Builds the grid column for an action column. Its values live in DataTable column
    /// ActionColumn{n}, n being its position in ActionColumns, and that name is excluded from row
    /// auto-fit. The column joins ActionColumns even when no case below matches, and then no grid
    /// column is added.
    /// </summary>
    private void LoadActionColumn(DynamicActionColumn column)
    {
        var index = ActionColumns.Count;
        string sColName = string.Format("ActionColumn{0}", index);
        ActionColumns.Add(column);

        gridRowResizingOptions.ExcludeColumns.Add(sColName);

        var summary = ConvertSummary(column.Summary());
        if (summary is not null)
        {
            summary.Name = sColName;
            summary.MappingName = sColName;
            Summaries.Add(summary);
        }

        switch (column)
        {
            case DynamicImageColumn imageColumn:

                var imageColumn2 = new GridImageColumn();
                imageColumn2.MappingName = sColName;
                // A zero width or image size means automatic: the width equals RowHeight and the
                // image is RowHeight minus 13 each way, so 17 for a 30-high row.
                imageColumn2.Width = column.Width == 0 ? DataGrid.RowHeight : column.Width;
                imageColumn2.Padding = new Thickness(4);
                imageColumn2.ImageHeight = imageColumn.ImageHeight == 0 ? DataGrid.RowHeight - 13 : imageColumn.ImageHeight;
                imageColumn2.ImageWidth = imageColumn.ImageWidth == 0 ? DataGrid.RowHeight - 13 : imageColumn.ImageWidth;
                imageColumn2.TextAlignment = System.Windows.TextAlignment.Center;
                imageColumn2.ColumnSizer = GridLengthUnitType.None;
                imageColumn2.HeaderText = column.HeaderText;
                imageColumn2.AllowEditing = false;

                // Filtering is set up without sorting, but the disabled grey filter-cell style
                // assigned below replaces the style ApplyFilterStyle sets.
                ApplyFilterStyle(imageColumn2, true, false);
                SetFilterUIButton(imageColumn2, column);
                imageColumn2.ShowToolTip = column.ToolTip is not null;
                imageColumn2.ShowHeaderToolTip = column.ToolTip is not null;

                var style = new Style();
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
                style.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
                imageColumn2.FilterRowCellStyle = style;

                imageColumn2.HeaderStyle = GetHeaderCellStyle(column);
                var cellstyle = GetCellStyle(column);
                AddCellStyleConverters(cellstyle, column, sColName);
                imageColumn2.CellStyle = cellstyle;

                DataGrid.Columns.Add(imageColumn2);
                ColumnList.Add(column);
                break;
            case DynamicTextColumn textColumn:

                var textColumnAction = new GridTextColumn();
                gridRowResizingOptions.ExcludeColumns.Add(sColName);

                textColumnAction.TextWrapping = TextWrapping.NoWrap;
                textColumnAction.TextAlignment = DynamicGridUtils.TextAlignment(textColumn.Alignment, typeof(string));
                textColumnAction.AllowEditing = false;
                textColumnAction.UpdateTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
                textColumnAction.MappingName = sColName;
                textColumnAction.Width = column.Width;
                textColumnAction.ColumnSizer = GridLengthUnitType.None;
                textColumnAction.HeaderText = column.HeaderText;
                textColumnAction.AllowSorting = false;
                textColumnAction.FilterRowOptionsVisibility = Visibility.Collapsed;
                textColumnAction.ShowHeaderToolTip = column.ToolTip is not null;
                textColumnAction.ShowToolTip = column.ToolTip is not null;
                textColumnAction.ShowHeaderToolTip = column.ToolTip is not null;

                // ApplyFilterStyle runs after AllowSorting was set false and sets it again, so
                // this column can be sorted whenever Parent.CanSort() is true.
                ApplyFilterStyle(textColumnAction, true, true);
                SetFilterUIButton(textColumnAction, column);
                textColumnAction.HeaderStyle = GetHeaderCellStyle(column);
                var cellstyle2 = GetCellStyle(column);
                AddCellStyleConverters(cellstyle2, column, sColName);
                textColumnAction.CellStyle = cellstyle2;

                DataGrid.Columns.Add(textColumnAction);
                ColumnList.Add(column);
                break;
            case DynamicTemplateColumn tmplCol:
                var templateColumnAction = new GridTemplateColumn();

                // Each cell shows the column's template for its CoreRow. The multi-binding
                // includes the ActionColumn value, so the content is rebuilt when that value
                // changes; rows without a mapping show nothing.
                templateColumnAction.CellTemplate = TemplateGenerator.CreateDataTemplate(() =>
                {
                    var control = new ContentControl();
                    control.SetBinding(ContentControl.ContentProperty,
                        new ObmeLor.Wpf.MultiFuncConverter(x =>
                            {
                                if (x[0] is DataRowView src && DataGridItems != null)
                                {
                                    var row = GetRow(src.Row);
                                    if (row is not null)
                                    {
                                        return tmplCol.Template(row);
                                    }
                                }
                                return null;
                            })
                            .CreateMultiBinding()
                            .AddBinding(new Binding("."))
                            .AddBinding(new Binding(sColName)));
                    return control;
                });
                templateColumnAction.AllowEditing = false;
                templateColumnAction.UpdateTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged;
                templateColumnAction.MappingName = sColName;
                templateColumnAction.Width = tmplCol.Width;
                templateColumnAction.ColumnSizer = GridLengthUnitType.None;
                templateColumnAction.HeaderText = column.HeaderText;
                templateColumnAction.AllowSorting = false;
                templateColumnAction.FilterRowOptionsVisibility = Visibility.Collapsed;
                templateColumnAction.ShowToolTip = column.ToolTip is not null;
                templateColumnAction.ShowHeaderToolTip = column.ToolTip is not null;

                // Template columns skip ApplyFilterStyle and get only the disabled filter-cell
                // style.
                SetFilterUIButton(templateColumnAction, column);


                style = new Style();
                style.Setters.Add(new Setter(Control.BackgroundProperty, new SolidColorBrush(Colors.Gainsboro)));
                style.Setters.Add(new Setter(UIElement.IsEnabledProperty, false));
                templateColumnAction.FilterRowCellStyle = style;
                templateColumnAction.HeaderStyle = GetHeaderCellStyle(column);
                var cellstyle3 = GetCellStyle(column);
                AddCellStyleConverters(cellstyle3, column, sColName);
                templateColumnAction.CellStyle = cellstyle3;
                DataGrid.Columns.Add(templateColumnAction);
                ColumnList.Add(column);
                break;
        }
    }

    /// <summary>
    /// Overridable factory for the editor column, delegating to the shared extension; a false
    /// result means the column is skipped.
    /// </summary>
    protected virtual bool CreateEditorColumn(DynamicGridColumn column, [NotNullWhen(true)] out IDynamicGridEditorColumn? newColumn)
    {
        return DynamicGridGridUIComponentExtension.CreateEditorColumn(this, column, out newColumn);
    }

    /// <summary>
    /// Last hook before the grid column is added.
    /// </summary>
    protected virtual void ConfigureColumn(DynamicGridColumn column, IDynamicGridEditorColumn newColumn)
    {
        // Does nothing by default
    }

    /// <summary>
    /// Builds a data column: Parent may replace the editor first, then the editor column creates
    /// the grid column. Fixed-height columns are excluded from row auto-fit, and the filter row
    /// uses the extended textbox renderer.
    /// </summary>
    private void LoadDataColumn(DynamicGridColumn column)
    {
        column.Editor = Parent!.CustomiseEditor(column, column.Editor);

        if (CreateEditorColumn(column, out var newColumn))
        {
            if (!newColumn.VariableHeight)
            {
                gridRowResizingOptions.ExcludeColumns.Add(newColumn.MappingName);
            }

            var newcol = newColumn.CreateGridColumn();
            newcol.FilterRowEditorType = nameof(GridFilterRowTextBoxRendererExt);

            var summary = ConvertSummary(newColumn.Summary());
            if (summary is not null)
            {
                summary.Name = newColumn.MappingName;
                summary.MappingName = newColumn.MappingName;
                Summaries.Add(summary);
            }

            ApplyFilterStyle(newcol, newColumn.Filtered, true);
            newcol.HeaderStyle = GetHeaderCellStyle(column);
            SetFilterUIButton(newcol, column);
            newcol.ShowHeaderToolTip = !column.Editor.ToolTip.IsNullOrWhiteSpace();
            var style = GetCellStyle(column);
            // In direct-edit mode, editable cells default to light yellow and read-only cells to
            // white smoke unless GetCellBackground returns a brush, and the foreground is fixed
            // black. This binding is to the row only, not to the column value.
            if (Parent.IsDirectEditMode())
            {

                // A cell is editable only when it has an editor, the editor column allows editing
                // and the editor's Editable setting permits direct editing.
                if (column.Editor is not null && newColumn.Editable && column.Editor.Editable.IsDirectEditable())
                {
                    style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding()
                    {
                        Path = new PropertyPath("."),
                        Converter = CellBackgroundConverter,
                        ConverterParameter =
                            new DynamicGridCellStyleParameters(column, new SolidColorBrush(Colors.LightYellow))
                    }));
                    newcol.AllowEditing = true;
                }
                else
                {
                    style.Setters.Add(new Setter(Control.BackgroundProperty, new Binding()
                    {
                        Path = new PropertyPath("."),
                        Converter = CellBackgroundConverter,
                        ConverterParameter =
                            new DynamicGridCellStyleParameters(column, new SolidColorBrush(Colors.WhiteSmoke))
                    }));
                    newcol.AllowEditing = false;
                }
                style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Colors.Black)));
                newcol.CellStyle = style;
            }
            else
            {
                // Outside direct-edit mode all five per-cell style hooks are bound.
                AddCellStyleConverters(style, column, newcol.MappingName);
                newcol.CellStyle = style;
            }

            ConfigureColumn(column, newColumn);
            DataGrid.Columns.Add(newcol);
            ColumnList.Add(column);
        }
    }

    /// <summary>
    /// Rebuilds every grid column from the given list. The items source is detached and columns are
    /// suspended during the rebuild, and summaries and stacked headers are built only after all
    /// columns exist, since they refer to columns by mapping name and index.
    /// </summary>
    public void RefreshColumns(IEnumerable<DynamicColumnBase> columns, DynamicGridColumnGroupings groupings)
    {
        if (DataGrid.View != null)
        {
            DataGrid.View.Filter = null;
        }

        DataGrid.ItemsSource = null;
        
        DataGrid.Columns.Suspend();

        ColumnList.Clear();
        ActionColumns.Clear();
        DataGrid.Columns.Clear();
        DataGrid.TableSummaryRows.Clear();
        // A new exclusion list replaces the old one, so names from earlier columns do not remain.
        gridRowResizingOptions.ExcludeColumns = new List<string>();
        Summaries.Clear();
        foreach (var column in columns)
        {
            var filter = Parent!.GetColumnFilter(column);
            // The handler is removed before it is added, so a filter object reused across
            // refreshes keeps a single subscription.
            if (filter is not null)
            {
                filter.FilterChanged -= Filter_FilterChanged;
                filter.FilterChanged += Filter_FilterChanged;
            }

            // Columns that are neither action nor data columns are not added anywhere, which keeps
            // ColumnList aligned with DataGrid.Columns.
            if (column is DynamicActionColumn actionColumn)
            {
                LoadActionColumn(actionColumn);
            }
            else if (column is DynamicGridColumn dataColumn)
            {
                LoadDataColumn(dataColumn);
            }
        }

        LoadSummaries();
        LoadStackedHeaders(groupings);
        
        DataGrid.Columns.Resume();

        GridHelper.RefreshColumns(DataGrid);

        // Saved predicates are reapplied to columns that still exist and marked Programmatic so
        // the filter row shows them; keys of vanished columns are dropped. The keys are copied
        // first because entries are removed inside the loop.
        var keys = _filterpredicates.Keys.ToArray();
        foreach (var key in keys)
        {
            if (DataGrid.Columns.Any(x => string.Equals(x.MappingName, key)))
            {
                var json = _filterpredicates[key];
                var preds = Serialization.Deserialize<List<FilterPredicate>>(json, false);
                if (preds != null)
                {
                    foreach (var pred in preds)
                    {
                        DataGrid.Columns[key].FilterPredicates.Add(pred);
                        DataGrid.Columns[key].FilteredFrom = FilteredFrom.Programmatic;
                    }
                }
            }
            else
            {
                _filterpredicates.Remove(key);
            }
        }
        
        ResizeColumns(DataGrid, DataGrid.ActualWidth-2, DataGrid.ActualHeight-2);

        // When groupings exist, the grid is given an empty table.
        if (groupings.Count > 0)
        {
            RefreshData(new CoreTable());
        }
        
        if (DataGrid.View != null)
        {
            // An always-true filter replaces the null filter set at the start.
            DataGrid.View.Filter = o => true;
        }
    }

    /// <summary>
    /// Applies the overridable selection brushes again before a refresh.
    /// </summary>
    public void BeforeRefresh()
    {
        DataGrid.SelectionForegroundBrush = GetCellSelectionForegroundBrush();
        DataGrid.RowSelectionBrush = GetCellSelectionBackgroundBrush();
    }

    /// <summary>
    /// Builds a new DataTable from the parent data. Names have '.' replaced by '_' because WPF
    /// binding paths read dots as nested properties, and a later column mapping to an existing name
    /// is skipped. One ActionColumn{i} column follows per action column, typed ImageSource for
    /// images and string otherwise.
    /// </summary>
    public void RefreshData(CoreTable data)
    {
        var result = new DataTable();
        _rowMap.Clear();
        List<object?> defaults = new();

        foreach (var column in data.Columns)
        {
            var tempName = column.ColumnName.Replace('.', '_');
            if (!result.Columns.Contains(tempName))
            {
                result.Columns.Add(tempName, column.DataType);
                // Defaults are collected only outside direct-edit mode; ProcessRow then blanks
                // values equal to their type's default, so a 0 in an int column shows empty.
                if (!Parent!.IsDirectEditMode())
                {
                    defaults.Add(column.DataType.GetDefault());
                }
            }
        }

        for (int i = 0; i < ActionColumns.Count; i++)
        {
            result.Columns.Add($"ActionColumn{i}", ActionColumns[i] is DynamicImageColumn
                ? typeof(ImageSource) : typeof(string));
        }

        // Only rows passing the custom column filters are added, each recorded in _rowMap.
        foreach (var row in data.Rows.Where(FilterRow))
        {
            var newRow = result.NewRow();
            CoreRowToDataRow(newRow, row, defaults);
            result.Rows.Add(newRow);
            _rowMap[newRow] = row;
        }

        // Edits made in the grid reach Result_ColumnChanged; the handler is attached after the
        // rows are added.
        result.ColumnChanged += Result_ColumnChanged;

        DataGrid.ItemsSource = result;
        ResizeColumns(DataGrid, DataGrid.ActualWidth - 1, DataGrid.ActualHeight);
        UpdateRecordCount();
    }

    /// <summary>
    /// Appends rows to the current table, clearing it and _rowMap first when asked; nothing happens
    /// before RefreshData has set a table. _invalidating stays raised meanwhile so
    /// Result_ColumnChanged ignores these changes.
    /// </summary>
    private void AddRows(IEnumerable<ObmeLor.Core.CoreRow> rows, bool clearRows)
    {
        var dataTable = DataGridItems;
        if (dataTable == null) return;
        _invalidating = true;
        if (clearRows)
        {
            dataTable.Rows.Clear();
            _rowMap.Clear();
        }

        List<object?> defaults = new();
        // Here defaults cover every table column, action columns included, whereas RefreshData
        // collects them for data columns only.
        if (!Parent!.IsDirectEditMode())
        {
            foreach (DataColumn column in dataTable.Columns)
            {
                defaults.Add(column.DataType.GetDefault());
            }
        }

        foreach (var row in rows.Where(FilterRow))
        {
            var newRow = dataTable.NewRow();
            CoreRowToDataRow(newRow, row, defaults);
            dataTable.Rows.Add(newRow);
            _rowMap[newRow] = row;
        }

        UpdateRecordCount();
        _invalidating = false;

    }

    /// <summary>
    /// Appends another page of rows without clearing existing ones.
    /// </summary>
    public void AddPage(IEnumerable<ObmeLor.Core.CoreRow> page)
    {
        AddRows(page, false);
    }

    /// <summary>
    /// Rewrites a row's cells by position: CoreRow values first, then one value per action column,
    /// with null stored as DBNull. This relies on table column i matching value i, and
    /// _invalidating keeps the writes from being reported back to Parent.
    /// </summary>
    public void InvalidateRow(CoreRow row)
    {
        if (DataGridItems == null) return;
        _invalidating = true;
        var rowData = new List<object?>(row.Values);
        foreach (var ac in ActionColumns)
        {
            rowData.Add(ac.Data(row));
        }

        var dataRow = GetDataRow(row);
        if (dataRow != null)
        {
            for (int i = 0; i < rowData.Count; i++)
            {
                dataRow[i] = rowData[i] ?? DBNull.Value;
            }
        }

        _invalidating = false;
    }


    /// <summary>
    /// Appends each action column's data to the row's values, passes them through ProcessRow and
    /// sets the whole ItemArray at once.
    /// </summary>
    private void CoreRowToDataRow(DataRow newrow, ObmeLor.Core.CoreRow row, List<object?> defaults)
    {
        var values = new List<object?>(row.Values);
        foreach (var ac in ActionColumns)
        {
            values.Add(ac.Data(row));
        }
        try
        {
            object?[] rowArray = ProcessRow(values, defaults).ToArray();
            newrow.ItemArray = rowArray;
        }
        catch (Exception )
        {
            throw;
        }

    }

    /// <summary>
    /// With no defaults the values pass unchanged. Otherwise null and values equal to their
    /// column's default become null, except enum values, which are kept: an int 0 becomes null, 5
    /// stays 5. Values past the end of defaults compare against null and are kept unless null.
    /// </summary>
    private static IEnumerable<object?> ProcessRow(List<object?> values, List<object?> defaults)
    {
        if (defaults == null || defaults.Count == 0) return values;
        
        return values.WithIndex().Select(x =>
        {
            var (i, value) = x;
            var def = i < defaults.Count ? defaults[i] : null;
            if (value != null && (!value.Equals(def) || value.GetType().IsEnum))
                return value;
            return null;
        });
    }

    /// <summary>
    /// Creates the session once per edit, pairing the subclass's editing object with the CoreRow
    /// and its DataRow.
    /// </summary>
    protected DirectEditingObject EnsureEditingObject(CoreRow row)
    {
        _editingObject ??= new DirectEditingObject(GetEditingObject(row), row, GetDataRow(row));
        return _editingObject;
    }

    protected virtual object? GetEditingObject(CoreRow row)
    {
        return null;
    }

    /// <summary>
    /// Reverse lookup over all of _rowMap; null if the row is not in the table, for example when
    /// FilterRow left it out.
    /// </summary>
    private DataRow? GetDataRow(CoreRow row)
    {
        foreach (var (key, value) in _rowMap)
        {
            if (value == row) return key;
        }

        return null;
    }

    /// <summary>
    /// Current cell-edit state: an optional object from GetEditingObject, the CoreRow and its
    /// DataRow.
    /// </summary>
    protected class DirectEditingObject
    {
        public object? Object { get; set; }
        public CoreRow? Row { get; set; }
        public DataRow? DataRow { get; set; }

        public DirectEditingObject(object? obj, CoreRow? row, DataRow? dataRow)
        {
            Object = obj;
            Row = row;
            DataRow = dataRow;
        }
    }

    /// <summary>
    /// Sets one table cell by column name with '.' turned into '_' and null stored as DBNull; rows
    /// not in the table are ignored.
    /// </summary>
    void IDynamicGridUIComponent.UpdateCell(CoreRow row, string column, object? value)
    {
        var dataRow = GetDataRow(row);
        string tempName = column.Replace(".", "_");
        if (dataRow != null)
        {
            dataRow[tempName] = value ?? DBNull.Value;
        }
    }

    /// <summary>
    /// Refreshes one cell from the CoreRow: data columns copy the row's value, action columns
    /// recompute their data into ActionColumn{n}.
    /// </summary>
    void IDynamicGridUIComponent.UpdateCell(CoreRow row, DynamicColumnBase column)
    {
        var dataRow = GetDataRow(row);
        if (dataRow is null) return;
        if (column is DynamicGridColumn gridCol)
        {
            var tempName = gridCol.ColumnName.Replace(".", "_");
            dataRow[tempName] = row[gridCol.ColumnName] ?? DBNull.Value;
        }
        else if (column is DynamicActionColumn actionColumn)
        {
            var index = ActionColumns.IndexOf(actionColumn);
            dataRow[$"ActionColumn{index}"] = actionColumn.Data(row);
        }
    }

    /// <summary>
    /// Copies changed values from the CoreRow into the DataRow, skipping equal values and never
    /// writing null over an existing DBNull; action column data is always recomputed.
    /// </summary>
    protected void UpdateRow(CoreRow row, DataRow dataRow)
    {
        foreach (var (key, value) in row)
        {
            string tempName = key.Replace(".", "_");
            var curvalue = dataRow[tempName];
            if (!Equals(curvalue, value))
            {
                if (value is not null || curvalue != DBNull.Value)
                {
                    dataRow[tempName] = value ?? DBNull.Value;
                }
            }
        }

        for (int i = 0; i < ActionColumns.Count; i++)
        {
            dataRow[$"ActionColumn{i}"] = ActionColumns[i].Data(row);
        }
    }

    void IDynamicGridUIComponent.UpdateRow(CoreRow row)
    {
        var dataRow = GetDataRow(row);
        if (dataRow != null)
        {
            UpdateRow(row, dataRow);
        }
    }

    protected virtual void DoEntityChanged(IDynamicColumnBase? column, DynamicColumnEntityChangedEventArgs args)
    {
        // do nothing
    }

    /// <summary>
    /// Default begin-edit work: opens the edit session for the row.
    /// </summary>
    protected virtual void BeginEdit(ObmeLor.Core.CoreRow row, CurrentCellBeginEditEventArgs e)
    {
        EnsureEditingObject(row);
    }

    /// <summary>
    /// Begin-edit on a non-record row is ignored; otherwise the session starts and the change flag
    /// is reset.
    /// </summary>
    private void DataGrid_CurrentCellBeginEdit(object? sender, CurrentCellBeginEditEventArgs e)
    {
        var row = GetRowFromIndex(e.RowColumnIndex.RowIndex);
        if (row is null) return;
        BeginEdit(row, e);
        bChanged = false;
    }

    /// <summary>
    /// Sends updates for the row being edited to Parent; without an edit session nothing is sent.
    /// </summary>
    protected virtual void UpdateData(string column, Dictionary<ObmeLor.Core.CoreColumn, object> updates)
    {
        if (_editingObject is null) return;
        var row = _editingObject.Row!;
        Parent!.UpdateData(row, column, updates);
    }

    /// <summary>
    /// Commits one edited cell. The grid column maps to its DynamicGridColumn, which is matched by
    /// name to a parent data column, and the DataRow value at that column's position is read;
    /// DBNull becomes the type's default, such as 0 for an int column.
    /// </summary>
    private void UpdateData(DataRow row, int columnIndex)
    {
        var db = Parent!.Data;
        if (db == null) return;
        var column = GetColumn(columnIndex);
        if (column is DynamicGridColumn gridcol)
        {
            var tempCol =
                db.Columns.FirstOrDefault(x => x.ColumnName.Equals(gridcol.ColumnName));
            if (tempCol is not null)
            {
                var dataColIndex = db.Columns.IndexOf(tempCol);
                var result = row[dataColIndex];
                if (result is DBNull)
                {
                    result = tempCol.DataType.GetDefault();
                }

                UpdateData(tempCol.ColumnName, new Dictionary<ObmeLor.Core.CoreColumn, object> { { tempCol, result } });
            }
        }
    }

    /// <summary>
    /// Reacts to a value written into the table. Checkbox editors commit at once, opening a session
    /// if needed and clearing it afterwards, with _invalidating raised around the update; other
    /// editors only mark an open session as changed so DataGrid_CurrentCellEndEdit commits later.
    /// </summary>
    protected virtual void ColumnChanged(ObmeLor.Core.CoreColumn dataCol, ObmeLor.Core.CoreRow row, Object? value)
    {
        var col = ColumnList.OfType<DynamicGridColumn>().FirstOrDefault(x => x.ColumnName.Equals(dataCol.ColumnName));

        if (col == null) return;
        if (col.Editor is ObmeLor.Core.CheckBoxEditor)
        {
            EnsureEditingObject(row);
            if (_editingObject != null)
            {
                if (value is DBNull)
                {
                    value = dataCol.DataType.GetDefault();
                }

                _invalidating = true;
                UpdateData(dataCol.ColumnName, new Dictionary<ObmeLor.Core.CoreColumn, object> { { dataCol, value } });
                _invalidating = false;
            }

            _editingObject = null;
        }

        if (_editingObject != null)
        {
            bChanged = true;
        }
    }

    /// <summary>
    /// Set when a value changed during the current edit; read and reset by
    /// DataGrid_CurrentCellEndEdit.
    /// </summary>
    protected bool bChanged = false;

    /// <summary>
    /// On end edit, a changed value is committed for the edited column when the session has a
    /// DataRow, Parent is told of the change, and the session and flag are cleared.
    /// </summary>
    private void DataGrid_CurrentCellEndEdit(object? sender, CurrentCellEndEditEventArgs e)
    {
        if (_editingObject != null)
        {
            if (bChanged)
            {
                if (_editingObject.DataRow != null)
                {
                    UpdateData(_editingObject.DataRow, e.RowColumnIndex.ColumnIndex);
                }
            }
        }

        if (bChanged)
        {
            Parent!.DoChanged();
        }

        bChanged = false;
        _editingObject = null;
    }

    /// <summary>
    /// While true, Result_ColumnChanged ignores table changes, so values written by this class are
    /// not treated as user edits.
    /// </summary>
    protected bool _invalidating = false;

    /// <summary>
    /// A period typed in a TimeSpanEdit whose caret is in its first two positions moves the caret
    /// to position 3. In direct-edit mode Tab ends the edit, moves focus right and begins editing
    /// there, and Escape clears the change flag.
    /// </summary>
    private void DataGrid_PreviewKeyUp(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.OemPeriod)
        {
            if (e.OriginalSource is Syncfusion.Windows.Shared.TimeSpanEdit tse && tse.SelectionStart < 2)
            {
                tse.SelectionStart = 3;
            }
        }
        else
        {
            switch (e.Key)
            {
                case Key.Tab:
                    if (Parent!.IsDirectEditMode())
                    {
                        DataGrid.SelectionController.CurrentCellManager.EndEdit();
                        this.DataGrid.MoveFocus(new TraversalRequest(FocusNavigationDirection.Right));
                        DataGrid.SelectionController.CurrentCellManager.BeginEdit();
                        e.Handled = true;
                    }

                    break;
                case Key.Escape:
                    if (Parent!.IsDirectEditMode())
                    {
                        bChanged = false;
                    }

                    break;
            }
        }

    }

    /// <summary>
    /// Discards the current edit. Session and flag are cleared before EndEdit(false), so the
    /// end-edit handler finds nothing to commit, and the DataRow is then restored from the CoreRow.
    /// </summary>
    protected virtual void CancelEdit()
    {
        var editingObject = _editingObject;
        bChanged = false;
        _editingObject = null;
        DataGrid.SelectionController.CurrentCellManager.EndEdit(false);
        if (editingObject?.DataRow != null)
        {
            UpdateRow(editingObject.Row!, editingObject.DataRow);
        }
    }

    /// <summary>
    /// Maps a table column change to the parent data column at the same position; action columns,
    /// whose positions lie past the parent's columns, and rows without a CoreRow are ignored.
    /// </summary>
    private void Result_ColumnChanged(object sender, DataColumnChangeEventArgs e)
    {
        if (_invalidating) return;
        if (sender is not DataTable table) return;

        var row = GetRow(e.Row);
        if (row is null) return;

        var index = table.Columns.IndexOf(e.Column);
        if (index < 0 || index >= Parent!.Data!.Columns.Count) return;

        var dataCol = Parent.Data.Columns[index];
        var value = e.Row[e.Column!];
        ColumnChanged(dataCol, row, value);
    }

    /// <summary>
    /// Escape cancels the edit through CancelEdit and returns false without reaching the base
    /// controller; other keys get the default handling.
    /// </summary>
    public class GridSelectionControllerExt(SfDataGrid datagrid, DynamicGridGridUIComponent grid) : GridSelectionController(datagrid)
    {
        public override bool HandleKeyDown(KeyEventArgs args)
        {
            switch (args.Key)
            {
                case Key.Escape:
                    {
                        grid.CancelEdit();
                        return false;
                    }
            }

            return base.HandleKeyDown(args);
        }
    }

    /// <summary>
    /// Converter that turns a row view into a style value by calling one cell-style hook with the
    /// CoreRow and the column carried in the converter parameter.
    /// </summary>
    private class CellStyleConverter<TValue> : IValueConverter
    {
        private readonly DynamicGridGridUIComponent _component;
        private readonly Func<CoreRow, DynamicColumnBase, TValue> _converter;

        public CellStyleConverter(DynamicGridGridUIComponent component, Func<CoreRow, DynamicColumnBase, TValue> converter)
        {
            _component = component ?? throw new ArgumentNullException(nameof(component));
            _converter = converter ?? throw new ArgumentNullException(nameof(converter));
        }

        /// <summary>
        /// Any exception during lookup is treated as no row.
        /// </summary>
        private CoreRow? GetRow(object? item)
        {
            try
            {
                if (item is DataRowView view)
                {
                    return _component.GetRow(view.Row);
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns UnsetValue when the value is not a mapped row or the parameter is not
        /// DynamicGridCellStyleParameters; a null hook result is replaced by the parameter's
        /// DefaultValue.
        /// </summary>
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            var row = GetRow(value);
            if (row is null) return DependencyProperty.UnsetValue;

            if (parameter is not DynamicGridCellStyleParameters parameters) return DependencyProperty.UnsetValue;

            var result = _converter(row, parameters.Column);
            if (result is null) return parameters.DefaultValue;
            return result;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    #region Dragging/Dropping

    /// <summary>
    /// Drag-over and drop events reach Parent only when DragTarget is on.
    /// </summary>
    private void DataGrid_DragOver(object? sender, DragEventArgs e)
    {
        if (!Parent!.Options.DragTarget)
            return;
        Parent.DragOver(sender, e);
    }

    private void DataGrid_Drop(object? sender, DragEventArgs e)
    {
        if (!Parent!.Options.DragTarget)
            return;
        Parent.Drop(sender, e);
    }

    /// <summary>
    /// Maps each dragged record index to a grid row index and then to a CoreRow, dropping unmapped
    /// ones, before telling Parent a drag began.
    /// </summary>
    private void RowDragDropController_DragStart(object? sender, GridRowDragStartEventArgs e)
    {
        var records = e.DraggingRecords.Select(record =>
        {
            var idx = GridIndexResolver.ResolveToRowIndex(DataGrid, record);
            return GetRowFromIndex(idx);
        }).NotNull().ToArray();
        Parent!.DragStart(sender, records);
    }

    private void RowDragDropController_Drop(object? sender, GridRowDropEventArgs e)
    {
        if (!Parent!.Options.ReorderRows)
        {
            e.Handled = true;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Reorders only when ReorderRows is on, for drops from this grid that have a drop position.
    /// Dragged rows are sorted by Index and moved to the target record index, or one past it for
    /// DropBelow: target 4 gives 5.
    /// </summary>
    private void RowDragDropController_Dropped(object? sender, GridRowDroppedEventArgs e)
    {
        if (!Parent!.Options.ReorderRows) return;
        if (e.DropPosition != DropPosition.None && !e.IsFromOutSideSource)
        {
            var records = e.Data.GetData("Records") as ObservableCollection<object>;

            var target = (int)e.TargetRecord!;

            var rows = records!.Select(x =>
            {
                if (x is DataRowView src)
                {
                    return GetRow(src.Row);
                }
                return null;
            }).NotNull().OrderBy(x => x.Index).ToArray();

            Parent.MoveRows(rows, e.DropPosition == DropPosition.DropBelow ? (target + 1) : target);
        }
    }

    /// <summary>
    /// Marks the drag-over as handled when reordering is off or the drag comes from outside the
    /// grid.
    /// </summary>
    private void RowDragDropController_DragOver(object? sender, GridRowDragOverEventArgs e)
    {
        if (!Parent!.Options.ReorderRows)
        {
            e.Handled = true;
        }
        
        if (e.IsFromOutSideSource)
        {
            e.Handled = true;
        }
    }

    #endregion
}
