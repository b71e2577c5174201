namespace System.Windows.Forms
{
  /// <summary>
  /// Passed to events RowHeightChanged, RowEnter, etc.
  /// </summary>
  public class DataGridViewRowEventArgs : EventArgs
  {
    #region Properties
    /// <summary>
    /// The row is stored as given; null is not rejected.
    /// </summary>
    public DataGridViewRow Row { get; }
    #endregion // Properties

    #region Constructor
    public DataGridViewRowEventArgs(DataGridViewRow dataGridViewRow)
    {
      Row = dataGridViewRow;
    }
    #endregion // Constructors

  }
}
