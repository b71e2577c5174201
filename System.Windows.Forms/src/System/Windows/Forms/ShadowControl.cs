/*
 * Draws a soft shadow strip as a gradient from Color to fully transparent, Depth pixels thick and
 * oriented by Dock. Each of the three setters reruns UpdateControl, which rebuilds the brush and
 * the strip's thickness. SetShadow creates such a strip beside another control in that control's
 * parent panel. On every layout pass of the target it copies the target's visibility and
 * recomputes the strip's margin and length.
 */
using System.Drawing;
using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// ShadowControl gives the shadow effect for <see cref="Control"/> class.
    /// </summary>
    public class ShadowControl : Control
    {
        #region Private Fields

        private Color color;
        private int depth;
        private DockStyle dock;

        #endregion Private Fields

        #region Private Properties

        private Shadow shadow { get; }

        #endregion Private Properties

        #region Public Properties

        /// <summary>
        /// Determines the color of the shadow.
        /// </summary>
        public Color Color
        {
            get { return color; }
            set { color = value; UpdateControl(); }
        }

        /// <summary>
        /// Determines the depth of the shadow.
        /// </summary>
        public int Depth
        {
            get { return depth; }
            set { depth = value; UpdateControl(); }
        }

        /// <summary>
        /// Determines the dock style of the ShadowControl.
        /// </summary>
        public override DockStyle Dock
        {
            get { return dock; }
            set { dock = value; UpdateControl(); }
        }

        #endregion Public Properties

        #region Private Methods

        private void UpdateControl()
        {
            // The angle points the gradient away from the target. For example, Bottom uses 90, so
            // the strip is opaque at its top edge and fades downward. Right, Fill and None use 0.
            int angle = dock switch
            {
                DockStyle.Left => 180,
                DockStyle.Bottom => 90,
                DockStyle.Top => 270,
                _ => 0,
            };
            // Only the thickness axis is set here. The length along the target's edge comes from
            // SetShadow's layout handler.
            if (dock == DockStyle.Left || dock == DockStyle.Right)
                shadow.Width = depth;
            else
                shadow.Height = depth;

            shadow.Background = new Media.LinearGradientBrush(
                Helper.GetColor(Color),
                Helper.GetColor(Color.FromArgb(0, Color)),
                angle);
            shadow.InvalidateVisual();
        }

        #endregion Private Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <b>ShadowControl</b> class.
        /// </summary>
        public ShadowControl()
        {
            shadow = new Shadow()
            {
                IsHitTestVisible = false
            };
            SetControl(shadow);
            // The field is set directly so that the single UpdateControl call triggered by the
            // Dock setter already uses a depth of 3.
            depth = 3;
            Dock = DockStyle.Bottom;
        }

        #endregion Public Constructors

        #region Private Classes

        private class Shadow : Wpf.Controls.Control
        {
            protected override void OnRender(Wpf.Media.DrawingContext drawingContext)
            {
                base.OnRender(drawingContext);
                // The opaque end of the gradient is drawn at 70 percent opacity.
                drawingContext.PushOpacity(0.7);
                drawingContext.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));
            }
        }

        #endregion Private Classes
    }

    /// <summary>
    /// Extension methods for <see cref="ShadowControl"/> class.
    /// </summary>
    public static class ShadowControlExtensions
    {
        /// <summary>
        /// Sets shadow with the specified dock style.
        /// </summary>
        /// <param name="control">Control to set shadow.</param>
        /// <param name="dock">Docking style.</param>
        /// <returns>A new shadow control.</returns>
        public static ShadowControl SetShadow(this Control control, DockStyle dock)
        {
            ShadowControl shadow = new ShadowControl() { Dock = dock };
            var shCtl = shadow.control;
            var ctl = control.control;
            // The shadow is added only if the target already sits in a Panel. Otherwise the
            // returned control has no parent.
            if (ctl.Parent is Wpf.Controls.Panel panel)
                panel.Children.Add(shadow.control);
            // Dock and Depth are read on every layout pass, so later changes take effect then. For
            // example, with target margin (10,20), size 100×50 and depth 3: Left gives margin
            // (7,20) and height 50, Right (110,20), Top (10,17) and width 100, Bottom (10,70). For
            // Fill and None, only visibility is copied.
            ctl.LayoutUpdated += (s, e) =>
            {
                shCtl.Visibility = ctl.Visibility;
                switch (shadow.Dock)
                {
                    case DockStyle.Left:
                        shCtl.Margin = new Wpf.Thickness(ctl.Margin.Left - shadow.Depth, ctl.Margin.Top, 0, 0);
                        shCtl.Height = ctl.ActualHeight;
                        break;

                    case DockStyle.Right:
                        shCtl.Margin = new Wpf.Thickness(ctl.Margin.Left + ctl.ActualWidth, ctl.Margin.Top, 0, 0);
                        shCtl.Height = ctl.ActualHeight;
                        break;

                    case DockStyle.Top:
                        shCtl.Margin = new Wpf.Thickness(ctl.Margin.Left, ctl.Margin.Top - shadow.Depth, 0, 0);
                        shCtl.Width = ctl.ActualWidth;
                        break;

                    case DockStyle.Bottom:
                        shCtl.Margin = new Wpf.Thickness(ctl.Margin.Left, ctl.Margin.Top + ctl.ActualHeight, 0, 0);
                        shCtl.Width = ctl.ActualWidth;
                        break;
                }
            };
            return shadow;
        }
    }
}
