using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Base class for <see cref="GridPanel"/>, <see cref="StackedPanel"/> and <see cref="WrappedPanel"/> controls.
    /// </summary>
    public class PanelBase : ContainerControl
    {
        #region Protected Fields

        /// <summary>
        /// The container control.
        /// </summary>
        protected System.Windows.Controls.ContentControl contentControl;

        /// <summary>
        /// The container panel.
        /// </summary>
        protected System.Windows.Controls.Panel panel;

        #endregion Protected Fields

        #region Public Properties

        /// <summary>
        /// Gets or sets the maximum widht of the panel.
        /// </summary>
        public double MaxWidth
        {
            // Size and alignment are read from and written to the base WPF control, not the inner
            // panel.
            get => control.MaxWidth;
            set => control.MaxWidth = value;
        }

        /// <summary>
        /// Gets or sets the horizontal alignment and distribution of the panel.
        /// </summary>
        public Wpf.HorizontalAlignment HorizontalAlignment
        {
            get => control.HorizontalAlignment;
            set => control.HorizontalAlignment = value;
        }

        /// <summary>
        /// Gets or sets a value that specifies the vertical alignment and
        /// distribution of the panel.
        /// </summary>
        public Wpf.VerticalAlignment VerticalAlignment
        {
            get => control.VerticalAlignment;
            set => control.VerticalAlignment = value;
        }

        #endregion Public Properties

        #region Protected Methods

        /// <summary>
        /// Sets the panel.
        /// </summary>
        /// <param name="panel">The panel.</param>
        protected void SetPanel(System.Windows.Controls.Panel panel)
        {
            // A fresh ContentControl wraps the supplied panel, and a second call replaces both
            // fields.
            contentControl = new ContentControl();
            this.panel = panel;
            SetContentControl(contentControl, contentControl, panel);
            // Both alignments stretch, so the panel fills the space its host gives it.
            HorizontalAlignment = Wpf.HorizontalAlignment.Stretch;
            VerticalAlignment = Wpf.VerticalAlignment.Stretch;
            // Clearing the local FlowDirection value lets the panel inherit its direction from its
            // WPF parent again.
            panel.ClearValue(Wpf.FrameworkElement.FlowDirectionProperty);
        }

        #endregion Protected Methods

        #region Internal Methods

        internal override void AddChild(Control child)
        {
            Wpf.Controls.Control ctl = child.control;
            // The panel's own Margin is added to the child's on each side: a child margin of 2 in
            // a panel with Margin 5 ends up as 7 on that edge.
            ctl.Margin = new Wpf.Thickness(ctl.Margin.Left + Margin.Left, ctl.Margin.Top + Margin.Top,
                ctl.Margin.Right + Margin.Right, ctl.Margin.Bottom + Margin.Bottom);
            panel.Children.Add(ctl);
        }

        internal override void RemoveChild(Control child)
        {
            panel.Children.Remove(child.control);
        }

        internal override void SetChildIndex(Control child, int index)
        {
            // The child goes in before the element now at index, which may run from 0 to the child
            // count.
            panel.Children.Insert(index, child.control);
        }

        #endregion Internal Methods

        #region Protected Methods

        /// <summary>
        /// Sets the width of the control's visible part.
        /// </summary>
        /// <param name="value">The value.</param>
        protected override void SetControlWidth(int value)
        {
        }

        /// <summary>
        /// Sets the height of the control's visible part.
        /// </summary>
        /// <param name="value">The value.</param>
        protected override void SetControlHeight(int value)
        {
        }

        /// <summary>
        /// Sets the left of the control's visible part.
        /// </summary>
        /// <param name="value">The value.</param>
        protected override void SetControlLeft(int value)
        {
        }

        /// <summary>
        /// Sets the top of the control's visible part.
        /// </summary>
        /// <param name="value">The value.</param>
        protected override void SetControlTop(int value)
        {
        }

        #endregion Protected Methods
    }
}
