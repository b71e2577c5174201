using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CustomControls = FastReport.Forms.Wpf.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the <see cref="CustomControls.ToolStrip"/> class, which 
    /// wraps the CustomControls.ToolStrip class from WPF.
    /// </summary>
    public class ToolStrip : System.Windows.Forms.Control
    {
        #region Private Fields

        /// <summary>
        /// Nulling the image list does not fail: items then fall back to their own Image or show
        /// nothing.
        /// </summary>
        private ImageList imageList;
        private ToolStripRenderer renderer;
        private Thumb dragThumb;

        /// <summary>
        /// The base control for the <see cref="ToolStrip"/>
        /// </summary>
        protected new CustomControls.ToolStrip control { get; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the collection of items in the <see cref="ToolStrip"/>.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        public ToolStripItemCollection Items { get; }

        /// <summary>
        /// Gets or sets the required image list.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        /// <seealso cref="ToolStrip.ImageScalingSize"/>
        public ImageList ImageList
        {
            get { return imageList; }
            set
            {
                imageList = value;
                // Items cache their resolved ImageSource, so every cache is dropped here and
                // images are resolved again against the new list.
                ResetImages();
            }
        }

        /// <summary>
        /// Gets or sets the size of the source image (in pixels) before scaling occurs.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        public System.Drawing.Size ImageScalingSize { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a grip appears on a <see cref="ToolStrip"/>.
        /// </summary>
        /// <seealso cref="ToolStripGripStyle"/>
        public ToolStripGripStyle GripStyle
        {
            // The wrapped control only knows visible or hidden, so any style other than Visible
            // reads back as Hidden.
            get { return control.GripVisible ? ToolStripGripStyle.Visible : ToolStripGripStyle.Hidden; }
            set { control.GripVisible = value == ToolStripGripStyle.Visible; }
        }

        /// <summary>
        /// Gets or sets the renderer for the <see cref="ToolStrip"/>.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        public ToolStripRenderer Renderer
        {
            get { return renderer; }
            set
            {
                renderer = value;
                // Only a ToolStripProfessionalRenderer is applied; any other renderer, or null, is
                // stored but leaves the current colors in place.
                ApplyStyle();
            }
        }

        /// <summary>
        /// Determines whether this <see cref="ToolStrip"/> shows item ToolTips.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        public bool ShowItemToolTips { get; set; }

        /// <summary>
        /// Indicates which border(s) are docked to the parent container.
        /// </summary>
        public override DockStyle Dock
        {
            get { return base.Dock; }
            set
            {
                base.Dock = value;
                // Docking to Left or Right turns the strip vertical; Top, Bottom, Fill and None
                // keep it horizontal.
                control.Vertical = value == DockStyle.Left || value == DockStyle.Right;
            }
        }

        /// <summary>
        /// Gets or sets the text associated with the control.
        /// (Inherited from <see cref="ToolStrip"/>.)
        /// </summary>
        public override string Text { get; set; }

        #endregion

        #region Internal Properties

        /// <summary>
        /// Thickness of the border.
        /// </summary>
        public Padding BorderThickness
        {
            // WPF thickness is a double, so fractional values are truncated here, e.g. 1.5 reads
            // back as 1.
            get { return new Padding((int)control.BorderThickness.Left, (int)control.BorderThickness.Top, (int)control.BorderThickness.Right, (int)control.BorderThickness.Bottom); }
            set { control.BorderThickness = new Thickness(value.Left, value.Top, value.Right, value.Bottom); }
        }

        internal bool Vertical => control.Vertical;

        #endregion

        #region Private methods

        /// <summary>
        /// Lets the user drag the whole strip by its grip, with the move applied as Left and Top
        /// changes on this control.
        /// </summary>
        private void SetupThumbDrag(Thumb thumb)
        {
            // The template may not contain a thumb, for example when the grip is hidden or the
            // template is replaced; dragging is then simply not offered.
            if (thumb == null)
                return;

            // Both variables are captured by the three handlers below, so every drag on this thumb
            // shares the same state.
            Point startDrag = new Point(0, 0);
            bool dragMode = false;

            thumb.PreviewMouseDown += (s, e) => {
                startDrag = e.GetPosition(thumb);
            };

            thumb.PreviewMouseMove += (s, e) =>
            {
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point mousePos = e.GetPosition(thumb);
                    // A drag starts only after the pointer moves more than 5 units from the press
                    // point, so an ordinary click on the grip does not move the strip. For
                    // example, a move of (3, 4) gives a distance of exactly 5 and does not start a
                    // drag.
                    if (!dragMode && Math.Sqrt((mousePos.X - startDrag.X) * (mousePos.X - startDrag.X) + (mousePos.Y - startDrag.Y) * (mousePos.Y - startDrag.Y)) > 5)
                    {
                        dragMode = true;
                        BringToFront();
                    }

                    if (dragMode)
                    {
                        // In right-to-left layout the thumb's X axis runs opposite to Left, so the
                        // horizontal delta is negated.
                        Left = Left + (int)(mousePos.X - startDrag.X) * (control.FlowDirection == FlowDirection.RightToLeft ? -1 : 1);
                        Top = Top + (int)(mousePos.Y - startDrag.Y);
                        // Raised on every move so a container can react while the strip is
                        // dragged; the event args are always null.
                        OnDragOver(null);
                    }
                }
            };

            thumb.PreviewMouseUp += (s, e) => 
            {
                if (dragMode)
                    OnDragDrop(null);
                // Reset on every release, so a press that never passed the threshold leaves no
                // drag state behind.
                dragMode = false;
            };
        }

        #endregion

        #region Protected and internal methods

        /// <summary>
        /// Applying style for ToolStrip.
        /// </summary>
        protected internal virtual void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            control.BorderBrush = r.ToolBarBorder;
            control.Resources["ToolBarHorizontalBackground"] = r.ToolBarHorizontalBackground;
            control.Resources["ToolBarVerticalBackground"] = r.ToolBarVerticalBackground;
            control.Resources["ToolBarGripDark"] = r.ToolBarGripDark;
            control.Resources["ToolBarGripLight"] = r.ToolBarGripLight;
        }

        /// <summary>
        /// Styles the strip first, then each of its items, so every item takes the same renderer
        /// colors.
        /// </summary>
        internal void ApplyStyle()
        {
            if (Renderer is ToolStripProfessionalRenderer p)
            {
                ApplyStyle(p);

                foreach (ToolStripItem item in Items)
                    item.ApplyStyle(p);
            }
        }

        internal void ResetImages()
        {
            foreach (ToolStripItem item in Items)
                item.ResetImage();
        }

        internal override void AddChild(Control child)
        {
            control.Items.Add(child.control);
        }

        internal override void RemoveChild(Control child)
        {
            control.Items.Remove(child.control);
        }

        internal override void SetChildIndex(Control child, int index)
        {
            // Inserts without removing first, so the child must not already be in the list.
            control.Items.Insert(index, child.control);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStrip"/> class.
        /// </summary>
        public ToolStrip()
        {
            control = new CustomControls.ToolStrip();
            SetControl(control);

            // The thumb exists only once the template is applied, which is why it is looked up on
            // Loaded and not in the constructor.
            control.Loaded += (s, e) =>
            {
                var thumb = control.Template.FindName("ToolBarThumb", control) as Thumb;
                if (thumb != dragThumb)
                {
                    dragThumb = thumb;
                    SetupThumbDrag(thumb);
                }
            };

            // Items must exist before Dock is set, and Dock also sets the vertical state of the
            // wrapped control.
            control.BorderThickness = new Thickness(0, 0, 1, 1);
            Items = new ToolStripItemCollection(this);
            Dock = DockStyle.Top;
        }

        #endregion
    }
}
