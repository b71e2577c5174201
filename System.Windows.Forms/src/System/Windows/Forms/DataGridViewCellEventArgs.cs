/*
 * Carries the column and row index of a single cell to event handlers. Both are checked once in
 * the constructor and cannot change afterwards.
 */
namespace System.Windows.Forms
{
  /// <summary>
  /// Generic class for events working with single cell.
  /// </summary>
  public class DataGridViewCellEventArgs : EventArgs
  {
    #region Properties
    public int ColumnIndex { get; }
    public int RowIndex { get; }
    #endregion // Properties

    #region Constructors
    public DataGridViewCellEventArgs(int columnIndex, int rowIndex)
    {
      // Each index may be -1 or greater; a value such as -2 throws ArgumentOutOfRangeException
      // naming that parameter.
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
