/*
 * Carries one cell's column and row index for events that a handler can cancel. The constructor
 * checks both indexes before storing them, and the inherited Cancel flag starts false.
 */
using System.ComponentModel;

namespace System.Windows.Forms
{
  /// <summary>
  /// Args for events CellBeginEdit and CellValidating
  /// </summary>
  public class DataGridViewCellCancelEventArgs : CancelEventArgs
  {
    #region Properties
    public int ColumnIndex { get; }
    public int RowIndex { get; }
    #endregion // Properties

    #region Constructors
    public DataGridViewCellCancelEventArgs(int columnIndex, int rowIndex)
    {
      // -1 is the lowest accepted value: for example, -2 throws, while -1 and 0 are stored as
      // given.
      if (columnIndex < -1)
        throw new ArgumentOutOfRangeException("columnIndex");
      if (rowIndex < -1)
        throw new ArgumentOutOfRangeException("rowIndex");

      ColumnIndex = columnIndex;
      RowIndex = rowIndex;
    }
    #endregion // Constructors
  }
}
