namespace System.Windows.Forms
{
  /// <summary>
  /// Provides data for the ControlAdded and ControlRemoved events.
  /// </summary>
  public class ControlEventArgs : EventArgs
  {
    /// <summary>
    /// The control that was added or removed.
    /// </summary>
    public Control Control { get; }
    public ControlEventArgs(Control control)
    {
      this.Control = control;
    }
  }
}
