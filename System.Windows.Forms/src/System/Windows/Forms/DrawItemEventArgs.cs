/*
 * Gives an owner-draw handler the graphics surface, bounds, index, font and state of one item, and
 * derives from that state the colours to paint with. The stored colours apply only when the state
 * has none of the flags that override them. DrawBackground fills the bounds with the derived back
 * colour.
 */
namespace System.Windows.Forms
{
  /// <summary>
  ///  Arguments passed to an event, notifying that we need to draw an item.
  /// </summary>
  public class DrawItemEventArgs : EventArgs
  {
    #region Fields

    /// <summary>
    /// These are assigned only in the constructors, and callers reach them only through BackColor,
    /// ForeColor and Font, where state flags can replace the colours.
    /// </summary>
    System.Drawing.Color backColor;
    System.Drawing.Color foreColor;
    System.Drawing.Font font;

    readonly System.Drawing.Graphics graphics;
    readonly int index;
    readonly System.Drawing.Rectangle rect;
    readonly DrawItemState state;

    #endregion

    #region Properties

    public System.Drawing.Color BackColor
    {
      // Flags are checked in a fixed order, so Selected beats Disabled and Disabled beats
      // HotLight. For example, Selected|Disabled gives Highlight, and an empty state gives the
      // stored backColor.
      get
      {
        // If Item is selected or hot, then the Colors are ignored.
        if ((state & DrawItemState.Selected) == DrawItemState.Selected)
        {
          return System.Drawing.SystemColors.Highlight;
        }
        if ((state & DrawItemState.Disabled) == DrawItemState.Disabled)
        {
          return System.Drawing.SystemColors.Control;
        }
        if ((state & DrawItemState.HotLight) == DrawItemState.HotLight)
        {
          return System.Drawing.SystemColors.ControlLight;
        }
        return backColor;
      }
    }

    public System.Drawing.Rectangle Bounds
    {
      get { return rect; }
    }

    public System.Drawing.Font Font
    {
      get { return font; }
    }

    public System.Drawing.Color ForeColor
    {
      // Unlike BackColor, this getter does not check HotLight, so a hot-lit item that is neither
      // selected nor disabled keeps the stored foreColor.
      get
      {
        // If Item is selected or hot, then the Colors are ignored.
        if ((state & DrawItemState.Selected) == DrawItemState.Selected)
        {
          return System.Drawing.SystemColors.HighlightText;
        }
        if ((state & DrawItemState.Disabled) == DrawItemState.Disabled)
        {
          return System.Drawing.SystemColors.GrayText;
        }
        return foreColor;
      }
    }

    public System.Drawing.Graphics Graphics
    {
      get { return graphics; }
    }

    public int Index
    {
      get { return index; }
    }

    public DrawItemState State
    {
      get { return state; }
    }

    #endregion

    #region Constructors

    public DrawItemEventArgs(System.Drawing.Graphics graphics, System.Drawing.Font font,
                             System.Drawing.Rectangle rect, int index, DrawItemState state)
    {
      this.graphics = graphics;
      this.font = font;
      this.rect = rect;
      this.index = index;
      this.state = state;
      // Without explicit colours, the defaults are the system window text colour and window
      // background colour.
      foreColor = System.Drawing.SystemColors.WindowText;
      backColor = System.Drawing.SystemColors.Window;
    }

    public DrawItemEventArgs(System.Drawing.Graphics graphics, System.Drawing.Font font,
                             System.Drawing.Rectangle rect, int index, DrawItemState state,
                             System.Drawing.Color foreColor, System.Drawing.Color backColor)
    {
      this.graphics = graphics;
      this.font = font;
      this.rect = rect;
      this.index = index;
      this.state = state;
      this.foreColor = foreColor;
      this.backColor = backColor;
    }
    #endregion // Constructors

    #region Methods

    public virtual void DrawBackground()
    {
      // Uses the BackColor property rather than the field, so state overrides apply. The brush is
      // disposed once the fill is done.
      System.Drawing.Brush brush = new System.Drawing.SolidBrush(BackColor);
      Graphics.FillRectangle(brush, rect);
      brush.Dispose();
    }

    /// <summary>
    /// The body is empty, so no focus rectangle is drawn unless a subclass overrides this method.
    /// </summary>
    public virtual void DrawFocusRectangle()
    {
    }
    #endregion
  }
}
