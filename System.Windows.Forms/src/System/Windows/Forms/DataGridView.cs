/*
 * Presents a WinForms-style grid API on top of a WPF DataGrid held in grid, turning property sets
 * into grid settings and grid events into WinForms events. Rows are DataGridViewRow objects kept
 * in the internal itemsSource BindingList unless DataSource points the grid at an outside list or
 * table. Columns join through Columns, which calls AddChild so each wrapper gets its owner and
 * binding before its WPF column is added. CellEndEdit is raised either from the grid's
 * CellEditEnding or by check box and combo box columns calling DoCellEndEdit directly.
 */
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;

namespace System.Windows.Forms
{
  public class DataGridView : Control, ISupportInitialize
  {
    object dataSource;
    Drawing.Color gridColor;
    bool columnHeadersVisible;
    bool rowHeadersVisible;
    DataGridViewSelectionMode selectionMode;
    DataGridViewCellStyle alternatingRowsDefaultCellStyle = new DataGridViewCellStyle();

    /// <summary>
    /// Default row store: the grid shows it until another DataSource is set, Rows.Add and
    /// Rows.Clear always write to it, and its AddingNew and ListChanged handlers raise UserAddedRow
    /// and UserDeletedRow.
    /// </summary>
    internal BindingList<object> itemsSource { get; }

    internal Controls.DataGrid grid { get; }

    public DataGridViewColumnCollection Columns { get; }

    public DataGridViewCellStyle ColumnHeadersDefaultCellStyle { get; set; } = new DataGridViewCellStyle();

    public DataGridViewRowCollection Rows { get; }

    public DataGridViewCellStyle DefaultCellStyle { get; set; } = new DataGridViewCellStyle();

    public int RowCount => Rows.Count;

    public DataGridViewCellStyle RowHeadersDefaultCellStyle { get; set; } = new DataGridViewCellStyle();

    /// <summary>
    /// Looks up the row first, then the cell; Cells creates cell objects on demand, so any column
    /// index below Columns.Count works even for a cell never touched before.
    /// </summary>
    public DataGridViewCell this[int columnIndex, int rowIndex] => Rows[rowIndex].Cells[columnIndex];

    public bool AllowUserToAddRows
    {
      get => grid.CanUserAddRows;
      set => grid.CanUserAddRows = value;
    }

    public bool AllowUserToDeleteRows
    {
      get => grid.CanUserDeleteRows;
      set => grid.CanUserDeleteRows = value;
    }

    public bool AllowUserToResizeRows
    {
      get => grid.CanUserResizeRows;
      set => grid.CanUserResizeRows = value;
    }

    public bool AutoGenerateColumns
    {
      get => grid.AutoGenerateColumns;
      set => grid.AutoGenerateColumns = value;
    }

    public object DataSource
    {
      get => dataSource;
      set
      {
        dataSource = value;
        // A DataTable is shown through its DataView and always gets generated columns, whatever
        // columns were added by hand; a value that is none of the three cases is stored but leaves
        // the grid's items as they were.
        if (dataSource is DataTable) // table
        {
          grid.AutoGenerateColumns = true;
          grid.ItemsSource = (dataSource as DataTable).AsDataView();
        }
        else if (dataSource is IEnumerable) // list
        {
          // A plain list generates columns only when none were added by hand, so hand-made columns
          // are not joined by generated ones.
          grid.AutoGenerateColumns = Columns.Count == 0;
          grid.ItemsSource = dataSource as IEnumerable;
        }
        else if (dataSource == null)
        {
          // Null returns the grid to the internal row list, so rows added through Rows.Add are
          // shown again.
          grid.ItemsSource = itemsSource;
        }
      }
    }

    public DataGridViewSelectedRowCollection SelectedRows { get; }

    public Drawing.Color BackgroundColor { get; set; }

    public Drawing.Color GridColor
    {
      get { return gridColor; }
      set
      {
        gridColor = value;
        // Horizontal and vertical grid lines share the one brush made from the colour.
        grid.HorizontalGridLinesBrush = grid.VerticalGridLinesBrush = Helper.GetBrush(value);
      }
    }

    public int ColumnHeadersHeight { get; set; }

    public int RowHeadersWidth { get; set; }

    public bool ColumnHeadersVisible
    {
      get { return columnHeadersVisible; }
      set
      {
        columnHeadersVisible = value;
        UpdateHeadersVisibility();
      }
    }

    public bool RowHeadersVisible
    {
      get { return rowHeadersVisible; }
      set
      {
        rowHeadersVisible = value;
        UpdateHeadersVisibility();
      }
    }

    public DataGridViewRow RowTemplate { get; }

    public DataGridViewCellStyle RowsDefaultCellStyle { get; set; } = new DataGridViewCellStyle();

    public DataGridViewCellStyle AlternatingRowsDefaultCellStyle
    {
      get => alternatingRowsDefaultCellStyle;
      set
      {
        alternatingRowsDefaultCellStyle = value;
        if (value != null)
        {
          // AlternationCount 2 gives every second row the AlternatingRowBackground; only the
          // style's BackColor is applied, and a null style is stored while the grid keeps its last
          // alternation settings.
          grid.AlternationCount = 2;
          grid.AlternatingRowBackground = Helper.GetBrush(value.BackColor);
        }
      }
    }

    public DataGridViewCellBorderStyle CellBorderStyle { get; set; }

    public DataGridViewHeaderBorderStyle ColumnHeadersBorderStyle { get; set; }

    public DataGridViewHeaderBorderStyle RowHeadersBorderStyle { get; set; }

    public DataGridViewAutoSizeColumnsMode AutoSizeColumnsMode { get; set; }

    public DataGridViewAutoSizeRowsMode AutoSizeRowsMode { get; set; }

    public DataGridViewColumnHeadersHeightSizeMode ColumnHeadersHeightSizeMode { get; set; }

    public DataGridViewRowHeadersWidthSizeMode RowHeadersWidthSizeMode { get; set; }

    public DataGridViewSelectionMode SelectionMode
    {
      get => selectionMode;
      set
      {
        selectionMode = value;
        // Only FullRowSelect selects whole rows; every other mode maps to single-cell selection.
        grid.SelectionUnit = value == DataGridViewSelectionMode.FullRowSelect ?
          Controls.DataGridSelectionUnit.FullRow : Controls.DataGridSelectionUnit.Cell;
      }
    }

    public ScrollBars ScrollBars { get; set; }

    public bool IsCurrentCellInEditMode { get; }

    public bool MultiSelect
    {
      get => grid.SelectionMode == Controls.DataGridSelectionMode.Extended;
      set => grid.SelectionMode = value ? Controls.DataGridSelectionMode.Extended : Controls.DataGridSelectionMode.Single;
    }

    public bool ReadOnly
    {
      get => grid.IsReadOnly;
      set => grid.IsReadOnly = value;
    }

    public event DataGridViewCellEventHandler CellEndEdit;

    public event DataGridViewRowEventHandler UserAddedRow;

    public event DataGridViewRowEventHandler UserDeletedRow;

    public event DataGridViewDataErrorEventHandler DataError;

    public event EventHandler SelectionChanged;

    public event EventHandler CellClick;

    /// <summary>
    /// Folds the two flags into one WPF value: both true gives All, only rows gives Row, only
    /// columns gives Column, neither gives None.
    /// </summary>
    void UpdateHeadersVisibility()
    {
      var visibility = Controls.DataGridHeadersVisibility.None;
      if (RowHeadersVisible && ColumnHeadersVisible)
        visibility = Controls.DataGridHeadersVisibility.All;
      else if (RowHeadersVisible)
        visibility = Controls.DataGridHeadersVisibility.Row;
      else if (ColumnHeadersVisible)
        visibility = Controls.DataGridHeadersVisibility.Column;

      grid.HeadersVisibility = visibility;
    }

    internal void AddChild(DataGridViewColumn column)
    {
      // Owner is set before SetBinding because the check box and combo box columns copy Owner into
      // their WPF column there.
      column.SetOwner(this);
      // The current grid column count is the position the new column is about to take; e.g. with
      // two columns present the new one gets 2, used as path "[2]" when it has no
      // DataPropertyName.
      column.SetBinding(grid.Columns.Count);
      grid.Columns.Add(column.column);
    }

    internal void RemoveChild(DataGridViewColumn column)
    {
      grid.Columns.Remove(column.column);
    }

    internal void SetChildIndex(DataGridViewColumn column, int index)
    {
      // Callers must take the column out first; Columns.SetChildIndex calls RemoveChild right
      // before this.
      grid.Columns.Insert(index, column.column);
    }

    internal void DoCellEndEdit()
    {
      // The row index is looked up in the internal row list, so it is -1 when the current item
      // belongs to an outside DataSource.
      DoCellEndEdit(grid.CurrentColumn.DisplayIndex, Rows.IndexOf(grid.CurrentItem));
    }

    internal void DoCellEndEdit(int columnIndex, int rowIndex)
    {
      CellEndEdit?.Invoke(this, new DataGridViewCellEventArgs(columnIndex, rowIndex));
    }

    public void EndEdit()
    {
      grid.CommitEdit();
    }

    public void BeginInit()
    {
    }

    public void EndInit()
    {
    }

    public DataGridView()
    {
      grid = new Controls.DataGrid();
      SetControl(grid);

      grid.SelectionUnit = Controls.DataGridSelectionUnit.Cell;
      AutoGenerateColumns = false;
      ColumnHeadersVisible = true;
      RowHeadersVisible = true;
      // Set before RowTemplate is built below, since the row constructor derives its Height from
      // this value.
      grid.RowHeight = 20d;
      grid.BorderBrush = Helper.GetBrush(Drawing.SystemColors.ActiveBorder);

      Rows = new DataGridViewRowCollection(this);
      Columns = new DataGridViewColumnCollection(this);
      SelectedRows = new DataGridViewSelectedRowCollection(this);
      RowTemplate = new DataGridViewRow(null, this);

      itemsSource = new BindingList<object>();
      // BindingList raises AddingNew from AddNew but not from Add, so Rows.Add never fires
      // UserAddedRow.
      itemsSource.AddingNew += (s, e) =>
      {
        if (e.NewObject == null)
        {
          // With no object supplied, a blank row gets one empty slot per current column; e.g.
          // three columns give a three-element array.
          e.NewObject = new DataGridViewRow(new object[Columns.Count], this);
        }
        UserAddedRow?.Invoke(this, new DataGridViewRowEventArgs(e.NewObject as DataGridViewRow));
      };
      itemsSource.ListChanged += (s, e) =>
      {
        if (e.ListChangedType == ListChangedType.ItemDeleted)
        {
          // ListChanged reports only the old index, so the event carries a null row.
          UserDeletedRow?.Invoke(this, new DataGridViewRowEventArgs(null));
        }
      };
      grid.ItemsSource = itemsSource;

      // event handlers also calls twice so we need some check to do things once
      bool isCommit = false;
      grid.CellEditEnding += (s, e) =>
      {
        if (!isCommit)
        {
          isCommit = true;
          // Committing the cell also commits the whole row, pushing the value into the row object
          // before CellEndEdit is raised.
          if (e.EditAction == Controls.DataGridEditAction.Commit)
            grid.CommitEdit(Controls.DataGridEditingUnit.Row, true);
          DoCellEndEdit(e.Column.DisplayIndex, e.Row.GetIndex());
          // Cleared only after DoCellEndEdit, so any CellEditEnding raised during the row commit
          // or by a CellEndEdit handler is ignored.
          isCommit = false;
        }
      };
      grid.SelectedCellsChanged += (s, e) =>
      {
        // Fired on any change of the selected cells, whatever caused it, passing the WPF event
        // args through.
        CellClick?.Invoke(this, e);
      };
      grid.SelectionChanged += (s, e) =>
      {
        SelectionChanged?.Invoke(this, e);
      };
    }
  }
}
