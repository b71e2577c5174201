namespace System.Windows.Forms
{
  /// <summary>
  /// Arguments of ItemDrag event
  /// </summary>
  public class ItemDragEventArgs : EventArgs
  {
    #region Fields

    /// <summary>
    /// Which mouse button was pushed in order to start the drag.
    /// </summary>
    public MouseButtons Button { get; }

    /// <summary>
    /// The item that the drag is taking place on
    /// </summary>
    public object Item { get; }

    #endregion // Properties

    #region Constructors

    /// <summary>
    /// With no item given, Item is null, so handlers must check it before use.
    /// </summary>
    public ItemDragEventArgs(MouseButtons button)
    {
      Button = button;
      Item = null;
    }

    public ItemDragEventArgs(MouseButtons button, object item)
    {
      Button = button;
      // Item is any object; the tree view passes the pressed node here.
      Item = item;
    }

    #endregion // Constructors
  }
}
