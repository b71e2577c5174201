namespace System.Windows.Forms
{
  /// <summary>
  /// Arguments passed to our Invalidated events.
  /// </summary>
  public class InvalidateEventArgs : EventArgs
  {
    #region Fields
    /// <summary>
    /// The area to redraw, as given by the sender.
    /// </summary>
    public System.Drawing.Rectangle InvalidRect { get; }
    #endregion 

    #region Constructor
    public InvalidateEventArgs(System.Drawing.Rectangle invalidRect)
    {
      InvalidRect = invalidRect;
    }
    #endregion
  }
}
