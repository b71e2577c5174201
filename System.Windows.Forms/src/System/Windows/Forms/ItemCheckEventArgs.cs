namespace System.Windows.Forms
{
  /// <summary>
  /// Provides data for the ItemCheck event.
  /// </summary>
  public class ItemCheckEventArgs : EventArgs
  {
    #region Properties

    /// <summary>
    /// Gets index to the tree node or list item from which the check box state has changed.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Gets or sets the new check value of the item.
    /// </summary>
    public CheckState NewValue { get; set; }

    /// <summary>
    /// Gets the current check state of the item.
    /// </summary>
    public CheckState CurrentValue { get; }

    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ItemCheckEventArgs"/> class.
    /// </summary>
    /// <param name="index">Index position of the item.</param>
    /// <param name="newCheckValue">The new check state of the item.</param>
    /// <param name="currentValue">The old check state of the item.</param>
    public ItemCheckEventArgs(int index, CheckState newCheckValue, CheckState currentValue)
    {
      // Handlers may change NewValue to alter the check state applied; Index and CurrentValue are
      // fixed.
      Index = index;
      NewValue = newCheckValue;
      CurrentValue = currentValue;
    }

    #endregion // Constructors

  }
}
