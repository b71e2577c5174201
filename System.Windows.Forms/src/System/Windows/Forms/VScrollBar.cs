namespace System.Windows.Forms
{
  /// <summary>
  /// Implements vertical scrollbar
  /// </summary>
  public class VScrollBar : ScrollBar
  {
    /// <summary>
    /// Initializes new instance of VScrollBar object
    /// </summary>
    public VScrollBar()
    {
      // The base scroll bar does not fix an orientation, so the vertical one sets it here.
      control.Orientation = System.Windows.Controls.Orientation.Vertical;
    }
  }
}
