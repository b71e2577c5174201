// Stand-in for Syncfusion.UI.Xaml.Grid's event arguments, selection and row drag-and-drop (Syncfusion.SfGrid.WPF, paid and not served): the members the program uses.
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Syncfusion.Data;
using Syncfusion.UI.Xaml.ScrollAxis;

namespace Syncfusion.UI.Xaml.Grid
{
    public class GridEventArgs : EventArgs
    {
        public GridEventArgs() { }
        public GridEventArgs(object? originalSource) { OriginalSource = originalSource; }
        public object? OriginalSource { get; set; }
    }

    public class GridCancelEventArgs : CancelEventArgs
    {
        public object? OriginalSource { get; set; }
    }

    public class AutoGeneratingColumnArgs : GridCancelEventArgs
    {
        public AutoGeneratingColumnArgs(GridColumn column) { Column = column; }
        public GridColumn Column { get; set; }
    }

    /// <summary>Asks which cells a cell is merged with; Range stays null for an unmerged cell.</summary>
    public class GridQueryCoveredRangeEventArgs : GridEventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
        public object? Record { get; set; }
        public CoveredCellInfo? Range { get; set; }
        public bool Handled { get; set; }
    }

    public class CoveredCellInfo
    {
        public CoveredCellInfo(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public int Left { get; }
        public int Right { get; }
        public int Top { get; }
        public int Bottom { get; }
    }

    public class CurrentCellActivatedEventArgs : GridEventArgs
    {
        public RowColumnIndex CurrentRowColumnIndex { get; set; }
        public RowColumnIndex PreviousRowColumnIndex { get; set; }
    }

    public class GridCellInfo
    {
        public GridCellInfo(GridColumn? column, object? rowData, object? nodeEntry = null) { Column = column; RowData = rowData; }
        public GridColumn? Column { get; }
        public object? RowData { get; }
        /// <summary>A cell of a record row, not a header, summary or add-new row.</summary>
        public bool IsDataRowCell => RowData != null;
    }

    public class GridSelectionChangingEventArgs : GridCancelEventArgs
    {
        public IList<object> AddedItems { get; set; } = new List<object>();
        public IList<object> RemovedItems { get; set; } = new List<object>();
    }

    public class GridSelectionChangedEventArgs : GridEventArgs
    {
        public IList<object> AddedItems { get; set; } = new List<object>();
        public IList<object> RemovedItems { get; set; } = new List<object>();
    }

    public class CurrentCellBeginEditEventArgs : GridCancelEventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
        public GridColumn? Column { get; set; }
    }

    public class CurrentCellEndEditEventArgs : GridEventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
    }

    public class CurrentCellDropDownSelectionChangedEventArgs : GridEventArgs
    {
        public RowColumnIndex RowColumnIndex { get; set; }
        public object? SelectedItem { get; set; }
        public int SelectedIndex { get; set; }
    }

    public class GridCellTappedEventArgs : GridEventArgs
    {
        public GridColumn? Column { get; set; }
        public object? Record { get; set; }
        public RowColumnIndex RowColumnIndex { get; set; }
        public MouseButton ChangedButton { get; set; }
    }

    public class GridCellDoubleTappedEventArgs : GridCellTappedEventArgs { }

    public class GridCellToolTipOpeningEventArgs : GridEventArgs
    {
        public GridColumn? Column { get; set; }
        public object? Record { get; set; }
        public RowColumnIndex RowColumnIndex { get; set; }
        public ToolTip ToolTip { get; set; } = new();
    }

    public class GridFilterEventArgs : GridEventArgs
    {
        public GridColumn? Column { get; set; }
        public IList<FilterPredicate> FilterPredicates { get; set; } = new List<FilterPredicate>();
        public bool Handled { get; set; }
    }

    public class GridItemsSourceChangedEventArgs : GridEventArgs { }

    public class QueryRowHeightEventArgs : GridEventArgs
    {
        public int RowIndex { get; set; }
        public double Height { get; set; }
        public bool Handled { get; set; }
    }

    /// <summary>Moves the current cell and selection of a grid in answer to keys.</summary>
    public class GridSelectionController
    {
        public GridSelectionController(SfDataGrid dataGrid) { DataGrid = dataGrid; }
        protected SfDataGrid DataGrid { get; }
        public GridCurrentCellManager CurrentCellManager { get; } = new();
        public GridSelectedCellsCollection SelectedCells { get; } = new();
        /// <summary>
        /// This stub always returns false and moves nothing, unlike Syncfusion's controller, which
        /// handles navigation and editing keys and returns true for a key it has handled.
        /// </summary>
        public virtual bool HandleKeyDown(KeyEventArgs args) => false;
    }

    public class GridCurrentCellManager
    {
        public RowColumnIndex CurrentRowColumnIndex { get; set; }
        /// <summary>
        /// BeginEdit here opens no editor and always returns true, and EndEdit does nothing; the
        /// real manager starts editing the current cell only when it can.
        /// </summary>
        public bool BeginEdit() => true;
        public void EndEdit(bool canCommit = true) { }
    }

    public class GridSelectedCellsCollection : List<GridCellInfo> { }

    public class GridRowDragDropController
    {
        /// <summary>
        /// Nothing in this stub raises these four events, while Syncfusion raises them as a user
        /// drags rows.
        /// </summary>
        public event EventHandler<GridRowDragStartEventArgs>? DragStart;
        public event EventHandler<GridRowDragOverEventArgs>? DragOver;
        public event EventHandler<GridRowDropEventArgs>? Drop;
        public event EventHandler<GridRowDroppedEventArgs>? Dropped;
    }

    public class GridRowDragStartEventArgs : GridCancelEventArgs
    {
        public ObservableCollection<object> DraggingRecords { get; set; } = new();
        public bool Handled { get; set; }
    }

    public class GridRowDragOverEventArgs : GridEventArgs
    {
        public IDataObject? Data { get; set; }
        public object? TargetRecord { get; set; }
        public DropPosition DropPosition { get; set; }
        public bool IsFromOutSideSource { get; set; }
        public bool Handled { get; set; }
        public ObservableCollection<object> DraggingRecords { get; set; } = new();
    }

    public class GridRowDropEventArgs : GridRowDragOverEventArgs { }
    public class GridRowDroppedEventArgs : GridRowDragOverEventArgs { }
}

// Namespaces the callers import without using a type from them: each holds one internal marker so it exists.
namespace Syncfusion.UI.Xaml.Grid.RowDragDrop { internal static class NamespaceMarker { } }

namespace Syncfusion.UI.Xaml.ScrollAxis
{
    public struct RowColumnIndex
    {
        public RowColumnIndex(int rowIndex, int columnIndex) { RowIndex = rowIndex; ColumnIndex = columnIndex; }
        public int RowIndex { get; set; }
        public int ColumnIndex { get; set; }
        public static RowColumnIndex Empty => new(-1, -1);
        public bool IsEmpty => RowIndex < 0 && ColumnIndex < 0;
    }
}
