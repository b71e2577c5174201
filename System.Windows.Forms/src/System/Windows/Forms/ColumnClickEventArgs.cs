namespace System.Windows.Forms
{
  /// <summary>
  /// Arguments for the ColumnClick event.
  /// </summary>
  public class ColumnClickEventArgs : EventArgs
  {
    #region Public methods

    /// <summary>
    /// Gets the column number.
    /// </summary>
    public int Column { get; }
    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="ColumnClickEventArgs"/> class.
    /// </summary>
    /// <param name="column">The column number.</param>
    public ColumnClickEventArgs(int column)
    {
      // The index is stored as given, with no range check.
      Column = column;
    }
  }
}
