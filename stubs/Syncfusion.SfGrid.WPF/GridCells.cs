// Stand-in for Syncfusion.UI.Xaml.Grid.Cells' renderers (Syncfusion.SfGrid.WPF, paid and not served): the base classes the program overrides.
using System.Windows;
using System.Windows.Controls;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid
{
    public class DataColumnBase
    {
        public GridColumn GridColumn { get; set; } = new GridTextColumn();
        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
    }

    public class GridStackedHeaderCellControl : ContentControl { }
    public class VirtualizingCellsControl : ContentControl { }

    /// <summary>The panel that lays out the grid's rows and columns; finds the cell under a point.</summary>
    public class VisualContainer : Panel
    {
        private readonly SfDataGrid _grid;
        public VisualContainer(SfDataGrid grid) { _grid = grid; }

        /// <summary>
        /// allowOutsideLines is ignored. Rows come from the fixed header and row heights, and
        /// columns from each visible column's ActualWidth, unlike the real container, which uses
        /// the lines it laid out.
        /// </summary>
        public RowColumnIndex PointToCellRowColumnIndex(Point point, bool allowOutsideLines = false)
        {
            var headerLines = _grid.HeaderLineCount;
            int row;
            if (point.Y < headerLines * _grid.HeaderRowHeight)
                row = (int)(point.Y / _grid.HeaderRowHeight);
            else
                row = headerLines + (int)((point.Y - headerLines * _grid.HeaderRowHeight) / _grid.RowHeight);

            var column = _grid.ShowRowHeader ? 1 : 0;
            var x = point.X;
            foreach (var c in _grid.Columns.Where(c => !c.IsHidden))
            {
                if (x < c.ActualWidth) break;
                x -= c.ActualWidth;
                column++;
            }
            return new RowColumnIndex(row, column);
        }
    }
    public class GridCell : ContentControl { }
    public class GridHeaderCellControl : ContentControl { }
    public class TableSummaryRowControl : ContentControl { }

    public class DataRowBase
    {
        public object? RowData { get; set; }
        public int RowIndex { get; set; }
    }

    public enum FilterMode { CheckboxFilter, AdvancedFilter, Both }

    /// <summary>The filter pop-up of a column header.</summary>
    public class GridFilterControl : ContentControl
    {
        public static readonly DependencyProperty FilterModeProperty = DependencyProperty.Register(nameof(FilterMode), typeof(FilterMode), typeof(GridFilterControl), new PropertyMetadata(FilterMode.Both));
        public static readonly DependencyProperty SortOptionVisibilityProperty = DependencyProperty.Register(nameof(SortOptionVisibility), typeof(Visibility), typeof(GridFilterControl));
        public static readonly DependencyProperty ImmediateUpdateColumnFilterProperty = DependencyProperty.Register(nameof(ImmediateUpdateColumnFilter), typeof(bool), typeof(GridFilterControl));
        public FilterMode FilterMode { get => (FilterMode)GetValue(FilterModeProperty); set => SetValue(FilterModeProperty, value); }
        public Visibility SortOptionVisibility { get => (Visibility)GetValue(SortOptionVisibilityProperty); set => SetValue(SortOptionVisibilityProperty, value); }
        public bool ImmediateUpdateColumnFilter { get => (bool)GetValue(ImmediateUpdateColumnFilterProperty); set => SetValue(ImmediateUpdateColumnFilterProperty, value); }
    }
    public class GridTableSummaryCell : ContentControl { public DataColumnBase ColumnBase { get; set; } = new(); }
}

namespace Syncfusion.UI.Xaml.Grid.Cells
{
    /// <summary>Sets up the display and edit elements of a cell.</summary>
    public abstract class GridVirtualizingCellRenderer<TDisplay, TEdit> where TDisplay : FrameworkElement where TEdit : FrameworkElement
    {
        public virtual void OnInitializeDisplayElement(DataColumnBase dataColumn, TDisplay uiElement, object dataContext) { uiElement.DataContext = dataContext; }
        public virtual void OnInitializeEditElement(DataColumnBase dataColumn, TEdit uiElement, object dataContext) { uiElement.DataContext = dataContext; }
    }

    public class GridStackedHeaderCellRenderer : GridVirtualizingCellRenderer<GridStackedHeaderCellControl, GridStackedHeaderCellControl> { }
    public class GridTableSummaryCellRenderer : GridVirtualizingCellRenderer<GridTableSummaryCell, GridTableSummaryCell>
    {
        public SfDataGrid? DataGrid { get; set; }

        /// <summary>Shows the summary of the column the cell stands in.</summary>
        public virtual void OnUpdateEditBinding(DataColumnBase dataColumn, GridTableSummaryCell element, object dataContext)
        {
            if (dataContext is not Syncfusion.Data.SummaryRecordEntry entry || entry.SummaryRow == null || DataGrid == null) return;
            foreach (var column in entry.SummaryRow.SummaryColumns.Where(c => c.MappingName == dataColumn.GridColumn.MappingName))
                element.Content = Syncfusion.Data.SummaryCreator.GetSummaryAggregate(column, DataGrid.View);
        }
    }
}

namespace Syncfusion.UI.Xaml.Grid.RowFilter
{
    public class GridFilterRowTextBoxRenderer : Syncfusion.UI.Xaml.Grid.Cells.GridVirtualizingCellRenderer<TextBlock, TextBox> { }
}

namespace Syncfusion.UI.Xaml.Grid.Helpers
{
    public static class SelectionHelper
    {
        /// <summary>The item shown at a row index: the header rows come first.</summary>
        public static object? GetRecordAtRowIndex(SfDataGrid grid, int rowIndex)
        {
            var index = GridIndexResolver.ResolveToRecordIndex(grid, rowIndex);
            return index >= 0 && index < grid.View.Records.Count ? grid.View.Records[index].Data : null;
        }

        /// <summary>The column and record at a grid cell; header cells have no record.</summary>
        public static GridCellInfo GetGridCellInfo(SfDataGrid grid, RowColumnIndex index)
        {
            var column = GridIndexResolver.ResolveToGridVisibleColumnIndex(grid, index.ColumnIndex);
            return new GridCellInfo(column >= 0 && column < grid.Columns.Count ? grid.Columns[column] : null, GetRecordAtRowIndex(grid, index.RowIndex));
        }

        /// <summary>The header cell of a column, holding its header text (the stand-in draws no header row).</summary>
        public static GridHeaderCellControl? GetHeaderCell(this SfDataGrid grid, GridColumn column) =>
            grid.Columns.Contains(column) ? new GridHeaderCellControl { Content = column.HeaderText } : null;
    }

    /// <summary>Turns record and column indexes into the grid's row and column indexes and back: the header rows come before the records.</summary>
    public static class GridIndexResolver
    {
        public static int ResolveToRowIndex(SfDataGrid grid, int recordIndex) => recordIndex + grid.HeaderLineCount;

        public static int ResolveToRowIndex(SfDataGrid grid, object record)
        {
            var index = grid.View.Records.FindIndex(r => Equals(r.Data, record));
            return index < 0 ? -1 : ResolveToRowIndex(grid, index);
        }

        public static int ResolveToRecordIndex(SfDataGrid grid, int rowIndex)
        {
            var index = rowIndex - grid.HeaderLineCount;
            return index < 0 ? -1 : index;
        }

        public static int ResolveToGridVisibleColumnIndex(SfDataGrid grid, int columnIndex) => grid.ShowRowHeader ? columnIndex - 1 : columnIndex;
    }

    public static class GridHelper
    {
        /// <summary>
        /// Each call builds a new container over the grid, unlike the real helper, which returns
        /// the container the grid lays out in.
        /// </summary>
        public static VisualContainer GetVisualContainer(this SfDataGrid grid) => new(grid);
        public static void RefreshColumns(SfDataGrid grid) => grid.GridColumnSizer.Refresh();
    }
}
