namespace System.Windows.Forms
{
  /// <summary>
  /// Provides data for the <see cref="Form.Closed"/> event.
  /// </summary>
  public class FormClosedEventArgs : EventArgs
  {
    #region Properties
    /// <summary>
    /// Gets the value of the <see cref="CloseReason"/> enumeration to indicate the
    /// reason for the form closing.
    /// </summary>
    public CloseReason CloseReason { get; }
    #endregion

    #region Constructor
    /// <summary>
    /// Initializes an instance of the <see cref="FormClosedEventArgs"/> class.
    /// </summary>
    /// <param name="closeReason">The reason for the form closing.</param>
    public FormClosedEventArgs(CloseReason closeReason)
    {
      // The reason is stored as given for handlers to read.
      this.CloseReason = closeReason;
    }
    #endregion
  }

}
