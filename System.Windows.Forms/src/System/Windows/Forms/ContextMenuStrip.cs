/*
 * Wraps a FastReport custom context menu so it can serve as a WinForms-style shortcut menu.
 * ContextMenuStrip creates a PopupWrapper through CreatePopup. The wrapper owns the inner menu,
 * forwards placement, offsets and child add, remove and reorder calls to it, and relays the menu's
 * Opened and Closed events as its own. The owner's EnableQuickAccessToolbar value is copied to the
 * menu each time IsOpen is set, so a change made while the menu is closed applies at the next
 * open. ApplyStyle pushes renderer colors into the menu's resource keys, and FixupDpi sets the
 * menu font from the owner's font.
 */
using FastReport;
using FastReport.CustomControls;
using FastReport.Utils;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace System.Windows.Forms
{
  /// <summary>
  /// Represents the shortcut menu for a control. 
  /// </summary>
  public class ContextMenuStrip : ToolStripDropDown
    {

        #region Public Properties

        /// <summary>
        /// Gets or sets a value that determines if the quick access toolbar will be shown for <see cref="ContextMenuStrip"/>.
        /// The default value is <c>true</c>.
        /// Useful if FastReport family components add their own context menus.
        /// </summary>
        public bool EnableQuickAccessToolbar { get; set; }

        #endregion PublicProperties

        #region Public Events
        /// <summary>
        /// Occurs when user clicks a child item.
        /// </summary>
        public event ToolStripItemClickedEventHandler ItemClicked;
        #endregion PublicEvents

        #region protected methods
        /// <inheritdoc/>
        protected internal override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            (Popup as PopupWrapper).ApplyStyle(r);
        }

        /// <summary>
        /// Lets menu items report a click through this strip's ItemClicked event, passing the
        /// clicked item in the event arguments; with no subscribers the call does nothing.
        /// </summary>
        internal void DoItemClicked(ToolStripMenuItem sender)
        {
            ItemClicked?.Invoke(this, new ToolStripItemClickedEventArgs(sender));
        }
        #endregion protected methods

        internal override IPopupWrapper CreatePopup()
        {
            return new PopupWrapper(this);
        }

        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="ContextMenuStrip"/> class.
        /// </summary>
        public ContextMenuStrip()
        {
            // The default is true, and the container overload chains to this constructor, so both
            // ways of creating the strip show the quick access toolbar unless the property is
            // changed.
            EnableQuickAccessToolbar = true;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ContextMenuStrip"/> class.
        /// </summary>
        public ContextMenuStrip(System.ComponentModel.IContainer container)
            : this()
        {
        }
        #endregion Constructors

    private class PopupWrapper : IPopupWrapper
  {
    private FastReport.CustomControls.ContextMenuStrip menu;
    private ContextMenuStrip owner;

    public bool IsOpen
    {
      get { return menu.IsOpen; }
      set 
      {
        // Copied on every set, closing included, so the menu always opens with the owner's current
        // setting rather than the value it had at construction.
        menu.EnableQuickAccessToolbar = owner.EnableQuickAccessToolbar;

        menu.SetIsOpen(value); 
      }
    }

    public PlacementMode Placement
    {
      get { return menu.Placement; }
      set { menu.Placement = value; }
    }

    public UIElement PlacementTarget
    {
      get { return menu.PlacementTarget; }
      set { menu.PlacementTarget = value; }
    }

    public double HorizontalOffset
    {
      get { return menu.HorizontalOffset; }
      set { menu.HorizontalOffset = value; }
    }

    public double VerticalOffset
    {
      get { return menu.VerticalOffset; }
      set { menu.VerticalOffset = value; }
    }

    public event EventHandler Opened;

    public event EventHandler Closed;

    public void AddChild(Control child)
    {
      menu.Items.Add(child.control);
    }

    public void RemoveChild(Control child)
    {
      menu.Items.Remove(child.control);
    }

    public void SetChildIndex(Control child, int index)
    {
      // The index is used as given in the menu's item order, with no end-relative reversal like
      // the one ContainerControl applies to its child panel.
      menu.Items.Insert(index, child.control);
    }

    public void ApplyStyle(ToolStripProfessionalRenderer r)
    {
            menu.Resources["Menu.Static.Background"] = r.MenuStaticBackground;
            menu.Resources["Menu.Static.Border"] = r.MenuStaticBorder;
            menu.Resources["Menu.Static.Foreground"] = r.Foreground;
            menu.Resources["Menu.Disabled.Foreground"] = r.DisabledForeground;
            menu.Resources["Menu.Margin.Background"] = r.MenuMarginBackground;
            menu.Resources["Menu.QAT.Background"] = r.MenuQATBackground;
        }

    public void FixupDpi()
    {
            // With a placement target, the owner's font is applied using that target's DPI scale;
            // without one, the owner's font is applied with no target scale.
            if (menu.PlacementTarget != null)
            {
                Helper.SetFont(menu, Helper.GetDpiScale(menu.PlacementTarget), owner.Font);
            }
            else
            {
                Helper.SetFont(menu, owner.Font);
            }
        }

    public PopupWrapper(ContextMenuStrip owner)
    {
      menu = new FastReport.CustomControls.ContextMenuStrip();

      this.owner = owner;

      // Makes the owning strip reachable from the inner menu object.
      menu.Tag = owner;

      // The relayed events use this wrapper as sender and empty arguments, not the inner menu's
      // own sender and event data.
      menu.Opened += (s, e) => Opened?.Invoke(this, EventArgs.Empty);
      menu.Closed += (s, e) => Closed?.Invoke(this, EventArgs.Empty);
    }
  }
    }
}
