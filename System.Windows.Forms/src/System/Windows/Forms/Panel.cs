/*
 * Paints as a container, then draws a visual-style border around the whole area unless BorderStyle
 * is None.
 */
namespace System.Windows.Forms
{
  public class Panel : ContainerControl
  {
    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      if(BorderStyle != BorderStyle.None)
        ControlPaintExt.DrawVisualStyleBorder(this, e.Graphics, new Drawing.Rectangle(0, 0, Width - 1, Height - 1));
    }
  }
}
