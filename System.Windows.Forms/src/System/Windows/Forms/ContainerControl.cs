using FastReport;
using FastReport.Utils;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace System.Windows.Forms
{
    /// <summary>
    /// Provides functionality for a control that can function as a parent 
    /// for other controls.
    /// </summary>
    public class ContainerControl : Control
    {
        #region Private Fields
        /// <summary>
        /// Kept here. Setting it re-runs layout.
        /// </summary>
        private Padding padding;
        #endregion Private Fields

        #region Protected Properties
        /// <summary>For internal use.</summary>
        protected ScrollViewer scrollViewer { get; private set; }

        /// <summary>For internal use.</summary>
        protected System.Windows.Controls.Panel container { get; private set; }

        #endregion  Protected Properties

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating how the parent control resizes child controls in response to its own resizing.
        /// Default. None.
        /// </summary>
        public AutoScaleMode AutoScaleMode { get; set; }

        /// <summary>
        /// Gets or sets the size to use as the basis for scaling child controls.
        /// </summary>
        public SizeF AutoScaleDimensions { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ContainerControl"/> uses scroll bars.
        /// </summary>
        public bool AutoScroll
        {
            // Both bars are always set together, so checking the horizontal one is enough.
            get { return scrollViewer.HorizontalScrollBarVisibility == ScrollBarVisibility.Auto; }
            set
            { 
                scrollViewer.HorizontalScrollBarVisibility = scrollViewer.VerticalScrollBarVisibility = value ? 
                    ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
                // Enabling puts the scroll viewer between the host and the panel. Disabling only
                // turns the bars off and leaves that tree in place.
                if (value)
                {
                    scrollViewer.Content = container;
                    (control as System.Windows.Controls.ContentControl).Content = scrollViewer;
                    // Every scroll change is reported as EndScroll with value 0. No position is
                    // passed.
                    scrollViewer.ScrollChanged += (s, e) => OnScroll(new ScrollEventArgs(ScrollEventType.EndScroll, 0));
                }
            }
        }

        /// <summary>
        /// Gets or sets the padding within the control.
        /// </summary>
        public override Padding Padding
        {
            get { return padding; }
            set 
            { 
                padding = value;
                UpdateLayout();
            }
        }
        #endregion Public Properties

        #region Public Events
        /// <summary>
        /// Occurs when the control is scrolled by the user.
        /// </summary>
        public event ScrollEventHandler Scroll;

        #endregion Public Events

        #region Protected Methods

        /// <summary>
        /// Host that renders through the owner's DoPaint, so paint code draws on the container's
        /// surface.
        /// </summary>
        private class OwnerDrawControl : System.Windows.Controls.ContentControl
        {
            private Control owner;

            protected override void OnRender(DrawingContext drawingContext)
            {
                owner.DoPaint(drawingContext);
            }

            public OwnerDrawControl(Control owner)
                : base()
            {
                this.owner = owner;
            }
        }

        /// <summary>
        /// Scales a control.
        /// </summary>
        protected override void ScaleCore(float dx, float dy)
        {
            base.ScaleCore(dx, dy);
            ScaleInternals(dx, dy);
        }

        /// <summary>
        /// Padding and DefaultPadding are truncated to int. Padding 5 becomes 7 at 1.5x, and a
        /// later 2/3 rescale gives 4, not 5.
        /// </summary>
        internal void ScaleInternals(float dx, float dy)
        {
            // scale the padding
            AutoScaleDimensions = new SizeF(AutoScaleDimensions.Width * dx, AutoScaleDimensions.Height * dy);
            this.Padding = new Padding((int)(this.Padding.Left * dx), (int)(this.Padding.Top * dy), (int)(this.Padding.Right * dx), (int)(this.Padding.Bottom * dy));
            DefaultPadding = new Padding((int)(DefaultPadding.Left * dx), (int)(DefaultPadding.Top * dy), (int)(DefaultPadding.Right * dx), (int)(DefaultPadding.Bottom * dy));
        }

        /// <summary>
        /// Raises the <see cref="Scroll"/> event.
        /// </summary> 
        protected virtual void OnScroll(ScrollEventArgs e)
        {
            Scroll?.Invoke(this, e);
        }

        internal override void AddChild(Control child)
        {
            // Later children in a WPF panel draw on top. Inserting at 0 puts a newly added child
            // at the bottom, and index i maps to position Count - i.
            container.Children.Insert(0, child.control);
        }

        internal override void RemoveChild(Control child)
        {
            container.Children.Remove(child.control);
        }

        internal override void SetChildIndex(Control child, int index)
        {
            container.Children.Insert(container.Children.Count - index, child.control);
        }
    
        /// <param name="control">The content control that hosts the child controls.</param>
        protected void SetContentControl(System.Windows.Controls.ContentControl control)
        {
            SetContentControl(control, control);
        }

        /// <param name="control">The inner control.</param>
        /// <param name="contentControl">The content control that hosts the child controls.</param>
        protected void SetContentControl(System.Windows.Controls.Control control, System.Windows.Controls.ContentControl contentControl)
        {
            SetContentControl(control, contentControl, new System.Windows.Controls.Grid());
        }

        /// <param name="control">The inner control.</param>
        /// <param name="contentControl">The content control that hosts the child controls.</param>
        /// <param name="container">The panel that holds the child controls.</param>
        protected void SetContentControl(System.Windows.Controls.Control control, System.Windows.Controls.ContentControl contentControl, System.Windows.Controls.Panel container)
        {
            this.container = container;
            // Forced left-to-right so child positions are not mirrored when an ancestor flows
            // right-to-left.
            container.FlowDirection = FlowDirection.LeftToRight;
            scrollViewer = new System.Windows.Controls.ScrollViewer();
            // No focus rectangle is drawn around the scroll viewer.
            scrollViewer.FocusVisualStyle = null;
            // The panel starts as direct content. The scroll viewer is inserted only when
            // AutoScroll is enabled.
            contentControl.Content = container;
            SetControl(control);
            (container as FrameworkElement).Tag = this;
        }

        internal override void AfterDpiChange(float rescale)
        {
            // Rescales padding and the scale basis by the same factor on both axes before the base
            // handles the change.
            ScaleInternals(rescale, rescale);
            base.AfterDpiChange(rescale);
        }

        #endregion Protected Methods

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ContainerControl"/> class.
        /// </summary>
        public ContainerControl()
        {
            // The default host is the owner-drawn control, which acts as both inner control and
            // content host, with a Grid panel.
            SetContentControl(new OwnerDrawControl(this));
        }
        #endregion Constructors
    }
}
