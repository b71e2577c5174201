/*
 * Hosts tool strip children in a WPF Menu: each child's inner control is added to, removed from or
 * inserted into the menu's items, and the renderer's static background is applied to the menu. The
 * menu stretches horizontally and has a small left padding.
 */
using CustomControls;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace System.Windows.Forms
{
  public class MenuStrip : ToolStrip
  {
    public System.Windows.Controls.Menu menu;

    protected internal override void ApplyStyle(ToolStripProfessionalRenderer r)
    {
      menu.Background = r.MenuStripStaticBackground;
    }

    internal override void AddChild(Control child)
    {
      menu.Items.Add(child.control);
    }

    internal override void RemoveChild(Control child)
    {
      menu.Items.Remove(child.control);
    }

    internal override void SetChildIndex(Control child, int index)
    {
      menu.Items.Insert(index, child.control);
    }

    public MenuStrip()
    {
      menu = new System.Windows.Controls.Menu();
      SetControl(menu);

      menu.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
      menu.Padding = new Thickness(5, 0, 0, 0);
    }
  }
}
