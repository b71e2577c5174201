using System;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using sd = System.Drawing;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the base class of the items shown on a <see cref="ToolStrip"/>.
    /// </summary>
    public abstract class ToolStripItem : System.Windows.Forms.Control
    {
        #region Private Fields

        private ToolStripItemDisplayStyle displayStyle;
        private sd.Image image;
        private int imageIndex;
        private ImageSource imageSource;
        private sd.ContentAlignment textAlign;

        #endregion

        #region Public Properties

        public bool Available 
        { 
            // Available and Visible both work on the same Visibility value; false collapses the
            // item, so it takes no space.
            get { return control.Visibility == System.Windows.Visibility.Visible; } 
            set { control.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public override bool Visible
        {
            get { return control.Visibility == System.Windows.Visibility.Visible; }
            set { control.Visibility = value ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
        }

        public virtual ToolStripItemDisplayStyle DisplayStyle
        {
            get { return displayStyle; }
            set 
            { 
                displayStyle = value; 
                UpdateText();
            }
        }

        public override string Text 
        { 
            get { return base.Text; } 
            set 
            { 
                base.Text = value;
                UpdateText();
                ResetAutoSizeValue(false);
            } 
        }

        public virtual sd.Image Image 
        { 
            get { return image; } 
            set 
            { 
                image = value;
                ResetImage();
            } 
        }

        public int ImageIndex
        {
            get { return imageIndex; }
            set
            {
                imageIndex = value;
                // An explicit Image takes priority over the index, so the cache is cleared only
                // when the index is the image actually in use.
                if (Image == null)
                    ResetImage();
            }
        }

        /// <summary>
        /// The source is resolved lazily and cached until ResetImage. An index outside the list,
        /// including the default -1, gives null.
        /// </summary>
        internal ImageSource ImageSource
        {
            get
            {
                if (imageSource == null)
                {
                    if (Image == null)
                    {
                        // The image list comes from the nearest ancestor ToolStrip, so an item
                        // that has no parent yet finds no image.
                        ImageList imageList = GetToolStrip()?.ImageList;
                        if (imageList != null)
                            if (imageIndex >= 0 && imageIndex < imageList.Images.Count)
                                imageSource = imageList.Images.ImageSources[imageIndex];
                    }
                    else
                    {
                        // An explicit Image always wins over the ImageList entry.
                        imageSource = Helper.GetImage(Image, 0f, 0f);
                    }
                }

                return imageSource;
            }
        }
        
        /// <summary>
        /// Gets or sets how the image on a <see cref="ToolStripItem"/> should be adjusted when the
        /// <see cref="ToolStripItem.ImageSize"/> property value has changed and the image is larger than the item.
        /// (Inherited from <see cref="ToolStripItem"/>.)
        /// </summary>
        /// <seealso cref="ToolStripItem.ImageScaling"/>
        public ToolStripItemImageScaling ImageScaling { get; set; }

        /// <summary>
        /// Gets or sets the size of the source image.
        /// (Inherited from <see cref="ToolStripItem"/>.)
        /// </summary>
        /// <seealso cref="ToolStripItem.ImageScaling"/>
        public virtual sd.Size ImageSize { get; set; }

        /// <summary>
        /// Gets or sets the color that is treated as transparent.
        /// (Inherited from <see cref="ToolStripItem"/>.)
        /// </summary>
        public sd.Color ImageTransparentColor { get; set; }

        /// <summary>
        /// Gets or sets the value indicating where text is displayed.
        /// </summary>
        public sd.ContentAlignment TextAlign 
        {
            get { return textAlign; }
            set
            {
                textAlign = value;
                // A single ContentAlignment value is split into WPF's separate horizontal and
                // vertical alignment.
                Helper.GetContentAlignment(value, out System.Windows.HorizontalAlignment horizontal, out VerticalAlignment vertical);
                control.HorizontalContentAlignment = horizontal;
                control.VerticalContentAlignment = vertical;
            }
        }

        /// <summary>
        /// Gets or sets the value indicating where the image is displayed.
        /// </summary>
        public sd.ContentAlignment ImageAlign { get; set; }

        /// <summary>
        /// Gets or sets the text shown when the mouse pointer rests on a <see cref="ToolStripItem"/>.
        /// </summary>
        public string ToolTipText
        {
            get { return control.ToolTip?.ToString(); }
            set { control.ToolTip = value; }
        }

        /// <summary>
        /// Gets <see cref="ToolStrip"/> or <see cref="ToolStripDropDown"/>
        /// control that is displaying this item.
        /// </summary>
        public Control Owner => base.Parent;

        /// <summary>
        /// Owner item for DropDown items
        /// </summary>
        public ToolStripItem OwnerItem { get; private set; }

        /// <summary>
        /// This hides the base Parent and returns the nearest ToolStrip ancestor, which may be
        /// several levels up.
        /// </summary>
        protected new ToolStrip Parent => GetToolStrip();
        #endregion

        #region Protected versions of methods

        /// <summary>
        /// In ToolStripItem, moving the added control to a new location.
        /// </summary>
        protected override void SetControlLeft(int value)
        {
            // Do nothing: use Internal control
        }
        
        /// <summary>
        /// In ToolStripItem, moving the added control to a new location.
        /// </summary>
        protected override void SetControlTop(int value)
        {
            // Do nothing: use Internal control
        }

        /// <summary>
        /// Getting desired width and height.
        /// </summary>
        protected internal override SizeF GetControlDesiredSize()
        {
            return new SizeF((float)control.DesiredSize.Width, (float)control.DesiredSize.Height);
        }

        /// <summary>
        /// Scaled the width and height of the control based on dx and dy scaling values.
        /// </summary>
        protected override void ScaleCore(float dx, float dy)
        {
            // Do nothing: use Internal control
        }
        #endregion

        #region Internal methods

        /// <summary>
        /// Get <see cref="ToolStrip"/> or <see cref="ToolStripDropDown"/> 
        /// control that is displaying this item from top to bottom of the visual tree.
        /// </summary>
        protected internal ToolStrip GetToolStrip()
        {
            // Starts at this item, so an item that is itself a ToolStrip returns itself.
            for (Control control = this; control != null; control = control.Parent)
            {
                if (control is ToolStrip toolStrip)
                    return toolStrip;
            }

            return null;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Applying style for the <see cref="ToolStripItem"/>.
        /// </summary>
        public virtual void ApplyStyle(ToolStripProfessionalRenderer r)
        {
        }

        /// <summary>
        /// Update ToolStripItem Text.
        /// </summary>
        protected virtual void UpdateText()
        {
        }

        /// <summary>
        /// Sets the wrapped control of the <see cref="ToolStripItem"/>.
        /// </summary>
        protected void SetItemControl(Control control)
        {
            SetControl(control.control);
            // Items fill the strip's height by default.
            control.control.VerticalAlignment = VerticalAlignment.Stretch;

            // Clicks on the wrapped control are raised as this item's Click.
            control.Click += (object s, EventArgs e) =>
            {
                OnClick(e);
            };
        }

        internal void SetOwnerItem(ToolStripItem ownerItem)
        {
            OwnerItem = ownerItem;
        }

        internal virtual void ResetImage()
        {
            imageSource = null;
        }

        internal void ApplyStyle()
        {
            // Items outside a strip, or whose strip has no professional renderer, keep their
            // current look.
            if (GetToolStrip()?.Renderer is ToolStripProfessionalRenderer p)
                ApplyStyle(p);
        }

        /// <inheritdoc/>
        public virtual sd.Size GetPreferredSize(sd.Size constrainingSize)
        {
            // So far there are no exact dimensions when the DesiredSize is not calculated
            return constrainingSize;
        }

        /// <summary>
        /// Performs the action associated with a mouse click.
        /// </summary>
        public void PerformClick()
        {
            OnClick(EventArgs.Empty);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripItem"/> class.
        /// </summary>
        public ToolStripItem()
        {
            AutoSize = true;
            // -1 means no index image is used until an index is set.
            imageIndex = -1;
        }

        #endregion
    }
}
