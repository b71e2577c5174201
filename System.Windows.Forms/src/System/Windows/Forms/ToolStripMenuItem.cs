/*
 * Wraps a custom WPF menu item so it behaves as a drop-down tool strip item: text, check state and
 * icon map onto the WPF item, and child items become entries of its Items. A keyboard shortcut is
 * handled by hooking PreviewKeyDown on the window that contains the item; the hook is attached
 * when ShortcutKeys is set or the item loads, and removed when it unloads. Clicks, whether by
 * mouse or shortcut, run through OnItemClicked, and submenu open and close events are turned into
 * the drop-down events.
 */
using FastReport.Utils;
using System.Windows.Controls;
using System.Windows.Input;
using CCControls = FastReport.CustomControls;
using WPF = System.Windows;
using WPFControls = System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// ToolStripMenuItem
    /// </summary>
    public class ToolStripMenuItem : ToolStripDropDownItem
    {
        private CCControls.ToolStripMenuItem menuItem;
        /// <summary>
        /// Icon element, created the first time an image is available and reused afterwards.
        /// </summary>
        private WPFControls.Image image;
        /// <summary>
        /// Window whose PreviewKeyDown is hooked. While it is non-null the handler is attached,
        /// which keeps repeated SetInputBinding(true) calls from subscribing twice.
        /// </summary>
        private Window inputBindingWindow;
        private Keys shortcutKeys;

        #region Public Properties

        public override string Text
        {
            get
            {
                return menuItem.Header?.ToString();
            }
            set
            {
                menuItem.Header = value;
            }
        }

        public bool Checked
        {
            get
            {
                return menuItem.IsChecked;
            }
            set
            {
                menuItem.IsChecked = value;
            }
        }

        public bool CheckOnClick
        {
            get
            {
                return menuItem.IsCheckable;
            }
            set
            {
                menuItem.IsCheckable = value;
            }
        }

        public Keys ShortcutKeys
        {
            get
            {
                return shortcutKeys;
            }
            set
            {
                shortcutKeys = value;
                // The Keys converter only produces the gesture text shown in the menu; the keys
                // themselves are handled by the window hook.
                ComponentModel.TypeConverter typeConverter = ComponentModel.TypeDescriptor.GetConverter(value);
                menuItem.InputGestureText = typeConverter.ConvertToString(value);
                SetInputBinding(true);
            }
        }

        public bool QatItem { get; set; }

        #endregion // Public Properties

        public ToolStripMenuItem(string text)
            : this()
        {
            Text = text;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="text">Menu item's text</param>
        /// <param name="image">Menu item's image</param>
        public ToolStripMenuItem(string text, Drawing.Image image)
            : this()
        {
            Text = text;
            Image = image;
        }

        public ToolStripMenuItem()
        {
            menuItem = new CCControls.ToolStripMenuItem();
            SetControl(menuItem);
            menuItem.HorizontalAlignment = WPF.HorizontalAlignment.Stretch;

            menuItem.VerticalAlignment = VerticalAlignment.Stretch;
            // Window.GetWindow returns null until the element is part of a window, so binding is
            // retried on Loaded. Unloaded detaches it so a window no longer holding the item stops
            // routing keys to it.
            menuItem.Loaded += (s, e) =>
            {
                SetInputBinding(true);
            };

            menuItem.Unloaded += (s, e) =>
            {
                SetInputBinding(false);
            };

            menuItem.Click += (s, e) =>
            {
                OnItemClicked();
            };

            menuItem.SubmenuOpened += (s, e) =>
            {
                // Marks the routed event handled so it does not bubble up and make parent menu
                // items raise their own drop-down events.
                e.Handled = true;
                OnDropDownOpening(new ComponentModel.CancelEventArgs());
                OnDropDownOpened(e);
            };

            menuItem.SubmenuClosed += (s, e) =>
            {
                e.Handled = true;
                OnDropDownClosed(new ToolStripDropDownClosedEventArgs(ToolStripDropDownCloseReason.ItemClicked));
            };
        }

        private void MenuItem_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Compares the converted key combination, modifiers included, with ShortcutKeys; a
            // disabled item ignores its shortcut.
            if (Helper.GetKeyEventArgs(e).KeyData == ShortcutKeys && Enabled)
            {
                // Keys typed into a text box are left alone so the shortcut does not take ordinary
                // editing input.
                if (e.OriginalSource is WPFControls.TextBox)
                    return;

                e.Handled = true;
                OnItemClicked();
            }
        }

        internal void SetInputBinding(bool set)
        {
            if (set)
            {
                // With no shortcut there is nothing to listen for, so no window is hooked.
                if (ShortcutKeys != Keys.None)
                {
                    if (inputBindingWindow == null)
                    {
                        inputBindingWindow = Window.GetWindow(menuItem);
                        if (inputBindingWindow != null)
                            inputBindingWindow.PreviewKeyDown += MenuItem_PreviewKeyDown;
                    }
                }
            }
            else
            {
                if (inputBindingWindow != null)
                {
                    inputBindingWindow.PreviewKeyDown -= MenuItem_PreviewKeyDown;
                    inputBindingWindow = null;
                }
            }
        }

        internal override void AddChild(Control child)
        {
            // Children are added as WPF menu entries, which makes them appear in this item's
            // submenu.
            menuItem.Items.Add(child.control);
        }

        internal override void RemoveChild(Control child)
        {
            menuItem.Items.Remove(child.control);
        }

        internal override void SetChildIndex(Control child, int index)
        {
            menuItem.Items.Insert(index, child.control);
        }

        internal void OnItemClicked()
        {
            // Raises Click first, then tells an enclosing ContextMenuStrip, if there is one, that
            // this item was chosen.
            OnClick(EventArgs.Empty);
            (GetToolStrip() as ContextMenuStrip)?.DoItemClicked(this);
        }

        /// <inheritdoc/>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            base.ApplyStyle(r);

            // These resource keys are set on the item itself, so they override same-named
            // resources for this item and the elements inside it, letting the renderer's colors
            // reach the menu template.
            menuItem.Resources["Menu.Static.Background"] = r.MenuStaticBackground;
            menuItem.Resources["Menu.Static.Border"] = r.MenuStaticBorder;
            menuItem.Resources["Menu.Static.Foreground"] = r.Foreground;
            menuItem.Resources["Menu.Disabled.Foreground"] = r.DisabledForeground;
            menuItem.Resources["Menu.Margin.Background"] = r.MenuMarginBackground;
            menuItem.Resources["TopLevelItem.Static.Foreground"] = r.TopLevelMenuItemForeground;
            menuItem.Resources["TopLevelItem.Disabled.Foreground"] = r.TopLevelMenuItemDisabledForeground;
            menuItem.Resources["MenuItem.Check.Background"] = r.MenuItemCheckBackground;
            menuItem.Resources["MenuItem.Check.Border"] = r.MenuItemCheckBorder;
            menuItem.Resources["MenuItem.Highlight.Background"] = r.MenuItemHighlightBackground;
            menuItem.Resources["MenuItem.Highlight.Border"] = r.MenuItemHighlightBorder;
        }

        internal override void ResetImage()
        {
            base.ResetImage();

            if (ImageSource != null)
            {
                if (image == null)
                {
                    image = new WPFControls.Image();
                    menuItem.Icon = image;
                }
                image.Source = ImageSource;
            }
        }

    }
}
