/*
 * Reports an exception tied to a cell, along with context flags. The index checks come from the
 * base constructor, and a handler can set Cancel or ThrowException.
 */
namespace System.Windows.Forms
{
  /// <summary>
  /// Passed to events DataGridView.DataError.
  /// </summary>
  public class DataGridViewDataErrorEventArgs : DataGridViewCellCancelEventArgs
  {
    #region Properties
    public DataGridViewDataErrorContexts Context { get; }
    public Exception Exception { get; }
    /// <summary>
    /// The constructor does not set this, so it starts false until a handler sets it.
    /// </summary>
    public bool ThrowException { get; set; }
    #endregion // Properties

    #region Constructors
    /// <summary>
    /// The base constructor runs first, so an index below -1 throws before the exception and
    /// context are stored.
    /// </summary>
    public DataGridViewDataErrorEventArgs(Exception exception, int columnIndex, int rowIndex, DataGridViewDataErrorContexts context)
      : base(columnIndex, rowIndex)
    {
      Exception = exception;
      Context = context;
    }
    #endregion // Constructors
  }
}
