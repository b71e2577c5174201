namespace System.Windows.Forms
{
  /// <summary>
  /// Implements API for compatibility with Forms namespace
  /// </summary>
  public class UserControl: ContainerControl
  {
    #region Constructors

    public UserControl()
    {
      // Clearing the focus style removes WPF's dashed focus frame around the whole user control.
      control.FocusVisualStyle = null;
      // Clipping keeps child content from drawing outside the control's bounds.
      control.ClipToBounds = true;
    }
    #endregion
  }
}
