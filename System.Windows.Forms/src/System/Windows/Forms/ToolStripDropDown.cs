/*
 * Shows a ToolStrip's items in a WPF Popup instead of in the strip's own control. The popup is
 * built lazily through the virtual CreatePopup on first use of Popup, and child adds, removes and
 * index changes are routed to it, so its StackPanel holds the item elements. The Show overloads
 * set the popup's placement and offsets and then call OpenPopup, which closes an open drop-down,
 * or else raises Opening and opens unless cancelled. The popup's Opened and Closed events drive
 * isOpened and closedTicks, which feed Visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace System.Windows.Forms
{
    public class ToolStripDropDown : ToolStrip
    {
        #region Private fields

        private IPopupWrapper popup;
        private bool isOpened;
        private int closedTicks;

        /// <summary>
        /// Created on first access; any member that touches Popup, including the child routing
        /// below, triggers this.
        /// </summary>
        internal IPopupWrapper Popup => popup ?? (popup = InitPopup());
        #endregion

        #region Public fields

        /// <summary>
        /// True while open and for 300 ms after closing. The unchecked uint subtraction survives
        /// TickCount wrapping: closed at int.MaxValue - 100 and read at int.MinValue + 50 gives
        /// 151. ToolStripDropDownButton checks Visible before Show, so a click that has just
        /// dismissed the popup does not reopen it at once.
        /// </summary>
        public new bool Visible => isOpened || unchecked((uint)(Environment.TickCount - closedTicks)) < 300;

        #endregion

        #region Public Events

        public event CancelEventHandler Opening;
        public event EventHandler Opened;
        public event ToolStripDropDownClosedEventHandler Closed;

        protected virtual void OnOpening(CancelEventArgs e) => Opening?.Invoke(this, e);
        protected virtual void OnOpened(EventArgs e) => Opened?.Invoke(this, e);
        protected virtual void OnClosed(ToolStripDropDownClosedEventArgs e) => Closed?.Invoke(this, e);
        #endregion

        #region Internal Methods

        /// <summary>
        /// Hosts the items in a StackPanel inside a bordered, shadowed Popup and exposes the popup
        /// members that IPopupWrapper needs.
        /// </summary>
        class PopupWrapper : IPopupWrapper
        { 
            private StackPanel panel;
            private Popup popup;
            private Border border;

            public bool IsOpen { get => popup.IsOpen; set => popup.IsOpen = value; }
            public PlacementMode Placement { get => popup.Placement; set => popup.Placement = value; }
            public UIElement PlacementTarget { get => popup.PlacementTarget; set => popup.PlacementTarget = value; }
            public double HorizontalOffset { get => popup.HorizontalOffset; set => popup.HorizontalOffset = value; }
            public double VerticalOffset { get => popup.VerticalOffset; set => popup.VerticalOffset = value; }
            
            public event EventHandler Opened;
            public event EventHandler Closed;

            public void AddChild(Control child)
            {
                panel.Children.Add(child.control);
            }

            public void RemoveChild(Control child)
            {
                panel.Children.Remove(child.control);
            }

            public void SetChildIndex(Control child, int index)
            {
                panel.Children.Insert(index, child.control);
            }

            /// <summary>
            /// Empty: the border and background are fixed in the constructor and do not follow the
            /// renderer.
            /// </summary>
            public void ApplyStyle(ToolStripProfessionalRenderer r)
            {
            }

            /// <summary>
            /// Compares the DPI scale of the popup content with that of the placement target. When
            /// they differ by more than 0.01, it sets IsOpen true and then false once, before
            /// OpenPopup opens the popup for real.
            /// </summary>
            public void FixupDpi()
            {
                if (popup.PlacementTarget != null)
                {
                    // Fix bug dpi scale change
                    double popupScale = Helper.GetDpiScale(panel);
                    double targetScale = Helper.GetDpiScale(popup.PlacementTarget);
                    if (Math.Abs(popupScale - targetScale) > 0.01)
                    {
                        popup.IsOpen = true;
                        popup.IsOpen = false;
                    }
                }
            }

            public PopupWrapper(Control owner)
            {
                panel = new StackPanel();
                popup = new Popup();
                popup.UseLayoutRounding = true;
                // With StaysOpen false, WPF closes the popup when the user clicks outside it,
                // which raises Closed.
                popup.StaysOpen = false;
                // Transparency keeps the 3-unit margin around the border see-through, so the drop
                // shadow can show there.
                popup.AllowsTransparency = true;
                popup.PopupAnimation = PopupAnimation.Slide;
                popup.Tag = owner;
                
                border = new Border
                {
                    Margin = new Thickness(0,0,3,3),
                    BorderBrush = SystemColors.ActiveBorderBrush,
                    BorderThickness = new Thickness(1),
                    Background = SystemColors.WindowBrush,
                };

                // A depth of 3 at direction 315 casts the shadow toward the lower right, into the
                // right and bottom margin reserved above.
                border.Effect = new DropShadowEffect { Color = Colors.Gray, Opacity = 0.5, ShadowDepth = 3, Direction = 315 };

                popup.Child = border;
                border.Child = panel;
                
                popup.Opened += (s, e) =>
                {
                    Opened?.Invoke(this, e);
                };

                popup.Closed += (s, e) =>
                {
                    Closed?.Invoke(this, e);
                };
            }
        }

        /// <summary>
        /// Turns the wrapper's events into the drop-down's Opened and Closed events and its state
        /// updates; the close reason passed is ItemClicked in every case. closedTicks is recorded
        /// here for Visible.
        /// </summary>
        private IPopupWrapper InitPopup()
        {
            IPopupWrapper popup = CreatePopup();
            popup.Opened += (s, e) =>
            {
                OnOpened(e);
                isOpened = true;
            };

            popup.Closed += (s, e) =>
            {
                OnClosed(new ToolStripDropDownClosedEventArgs(ToolStripDropDownCloseReason.ItemClicked));
                isOpened = false;
                closedTicks = Environment.TickCount;
            };

            return popup;
        }

        /// <summary>
        /// Virtual so derived drop-downs can supply another IPopupWrapper.
        /// </summary>
        internal virtual IPopupWrapper CreatePopup() => new PopupWrapper(this);
        #endregion

        #region Private Methods
        private void OpenPopup()
        {
            // Calling Show on an open drop-down closes it instead of reopening it.
            if (isOpened)
            {
                Close();
                return;
            }

            Popup.FixupDpi();
            CancelEventArgs e = new System.ComponentModel.CancelEventArgs();
            OnOpening(e);
            // isOpened is not set here; it becomes true only when the popup raises Opened.
            if (!e.Cancel)
                Popup.IsOpen = true;
        }

        #endregion

        #region Public methods

        public void Show(int x, int y)
        {
            Popup.Placement = PlacementMode.Absolute;
            // Screen pixels are divided by DpiScale to get device-independent units; for example,
            // x = 300 at scale 1.5 becomes an offset of 200.
            Popup.HorizontalOffset = x / DpiScale;
            Popup.VerticalOffset = y / DpiScale;
            OpenPopup();
        }

        public void Show(System.Drawing.Point screenLocation)
        {
            Show(screenLocation.X, screenLocation.Y);
        }

        public void Show(Control control, int x, int y)
        {
            x = (int)(x / control.DpiScale);
            y = (int)(y / control.DpiScale);
            Popup.Placement = PlacementMode.Relative;
            Popup.PlacementTarget = control.control;
            // For right-to-left targets the offset is mirrored from the right edge: with a width
            // of 200 at scale 1 and x = 50, the offset is 150.
            Popup.HorizontalOffset = control.control.FlowDirection == FlowDirection.RightToLeft ? control.Width / control.DpiScale - x : x;
            Popup.VerticalOffset = y;
            OpenPopup();
        }

        public void Show(Control control, System.Drawing.Point position)
        {
            Show(control, position.X, position.Y);
        }

        internal void Show(Control control)
        {
            // Places the popup directly under the control, as the drop-down button's click handler
            // uses.
            Popup.Placement = PlacementMode.Bottom;
            Popup.PlacementTarget = control.control;
            OpenPopup();
        }

        public void Close()
        {
            // isOpened is cleared at once; the Closed handler clears it again and records
            // closedTicks.
            if (isOpened)
            {
                Popup.IsOpen = false;
                isOpened = false;
            }
        }

        public void Close(ToolStripDropDownCloseReason reason)
        {
            Close();
        }

        #endregion

        #region Internal methods

        /// <summary>
        /// Items of a drop-down go into the popup's panel, not into the WPF Items of the base
        /// ToolStrip.
        /// </summary>
        internal override void AddChild(Control child) => Popup.AddChild(child);
        internal override void RemoveChild(Control child) => Popup.RemoveChild(child);
        internal override void SetChildIndex(Control child, int index) => Popup.SetChildIndex(child, index);

        #endregion

        #region Public methods
        public ToolStripDropDown()
        {
        }

        #endregion
    }
}
