using System;
using System.Windows.Media;
using sd = System.Drawing;
using CustomControls = FastReport.Forms.Wpf.CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents the <see cref="CustomControls.ToolStripButton"/> class, which 
    /// wraps the CustomControls.ToolStripButton class from WPF.
    /// </summary>
    public class ToolStripButton : ToolStripItem
    {
        #region Private Fields

        /// <summary>
        /// Checked, CheckState and CheckOnClick are all kept by this inner button; the item only
        /// forwards them.
        /// </summary>
        private InnerButton button { get; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value representing the selection state of the control.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        public bool Checked
        {
            get { return button.Checked; }
            set { button.Checked = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the check state should change when the
        /// <see cref="ToolStripButton"/> is clicked.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        public bool CheckOnClick
        {
            get { return button.CheckOnClick; }
            set { button.CheckOnClick = value; }
        }

        /// <summary>
        /// gets or sets the check state of the control.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        public CheckState CheckState
        {
            get { return button.CheckState; }
            set { button.CheckState = value; }
        }

        /// <summary>
        /// Gets or sets the size of the image used on a <see cref="ToolStripButton"/>.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        public override System.Drawing.Size ImageSize
        {
            get { return button.ImageSize; }
            set { button.ImageSize = value; }
        }

        /// <inheritdoc/>
        public bool Vertical
        {
            get { return button.Vertical; }
            set { button.Vertical = value; }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Occurs when the CheckState property value changes either
        /// through user action or programmatically.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        public event EventHandler CheckedChanged;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="CheckedChanged"/> event.
        /// (Inherited from <see cref="ToolStripButton"/>.)
        /// </summary>
        protected virtual void OnCheckedChanged(EventArgs e)
        {
            // Fired from the inner button's CheckedChanged, so both user clicks and code that sets
            // Checked reach handlers.
            CheckedChanged?.Invoke(this, e);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Applying style for ToolStripButton.
        /// </summary>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            var c = button.control;
            c.Foreground = r.Foreground;
            c.Resources["Button.Static.Background"] = r.ButtonStaticBackground;
            c.Resources["Button.Static.Border"] = r.ButtonStaticBorder;
            c.Resources["Button.MouseOver.Background"] = r.ButtonMouseOverBackground;
            c.Resources["Button.MouseOver.Border"] = r.ButtonMouseOverBorder;
            c.Resources["Button.Checked.Background"] = r.ButtonCheckedBackground;
            c.Resources["Button.Checked.Border"] = r.ButtonCheckedBorder;

            // In a vertical strip, a bottom margin of 3 separates the stacked buttons. It is never
            // cleared, so it stays if the strip turns horizontal later.
            if (Parent?.Vertical ?? false)
            {
                c.Margin = new System.Windows.Thickness(0, 0, 0, 3);
            }
        }

        internal override void ResetImage()
        {
            base.ResetImage();
            // The base call clears the cached source first, so this getter resolves it again from
            // Image or the ImageList.
            button.ImageSource = ImageSource;
            // A new image can change the button's size, so the auto-size value is recalculated.
            ResetAutoSizeValue(false);
        }

        /// <summary>
        /// UpdateText for ToolStripButton.
        /// </summary>
        protected override void UpdateText()
        {
            base.UpdateText();
            // With None or Image styles the caption is blanked on the wrapped control, while Text
            // still returns the stored value.
            button.Text = DisplayStyle == ToolStripItemDisplayStyle.None || DisplayStyle == ToolStripItemDisplayStyle.Image ? "" : Text;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripButton"/> class.
        /// </summary>
        public ToolStripButton()
        {
            button = new InnerButton();
            SetItemControl(button);

            button.CheckedChanged += (object sender, EventArgs e) =>
            {
                OnCheckedChanged(e);
            };

            // Setting the style calls UpdateText, so this must come after the inner button exists.
            DisplayStyle = ToolStripItemDisplayStyle.ImageAndText;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripButton"/> class.
        /// </summary>
        public ToolStripButton(string text, sd.Image image, EventHandler click) : this()
        {
            Text = text;
            Image = image;
            Click += click;
        }

        #endregion
        private class InnerButton : ToggleButtonBase
        {
            #region Protected Properties

            protected CustomControls.ToolStripButton control { get; }

            #endregion
            #region Public Properties

            public bool CheckOnClick
            {
                get { return control.CheckOnClick; }
                set { control.CheckOnClick = value; }
            }

            /// <summary>
            /// Gets or sets the text assotiated with the control.
            /// </summary>
            public override string Text
            {
                get { return control.Text; }
                set { control.Text = value; }
            }

            public System.Windows.Media.ImageSource ImageSource
            {
                get { return control.Image; }
                set { control.Image = value; }
            }

            public System.Drawing.Size ImageSize
            {
                // WPF sizes are doubles and are truncated when read back as integers.
                get { return new System.Drawing.Size((int)control.ImageWidth, (int)control.ImageHeight); }
                set
                {
                    control.ImageWidth = value.Width;
                    control.ImageHeight = value.Height;
                }
            }

            public bool Vertical
            {
                get { return control.IsVertical; }
                set 
                {
                    control.IsVertical = value;
                    // A vertical button fills the strip's height; a horizontal one is centered.
                    control.VerticalAlignment = value ? VerticalAlignment.Stretch : VerticalAlignment.Center;
                }
            }

            #endregion
            public InnerButton()
            {
                control = new CustomControls.ToolStripButton();
                SetControl(control);
            }
        }
    }
}
