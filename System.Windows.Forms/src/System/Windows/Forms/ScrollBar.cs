using System.ComponentModel;
using System.Windows.Controls.Primitives;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a Windows scroll bar control.
    /// </summary>
    public class ScrollBar : Control
    {
        #region Private Fields

        private int maximum = 100;

        #endregion Private Fields

        #region Protected Properties

        /// <summary>
        /// The WPF Control.
        /// </summary>
        protected new Wpf.Controls.Primitives.ScrollBar control { get; }

        #endregion Protected Properties

        #region Public Properties

        /// <summary>
        /// Gets or sets the value to be added to or subtracted from the
        /// <b>Value</b> when the scroll box is moved a large distance.
        /// </summary>
        [DefaultValue(1)]
        public int LargeChange
        {
            get => (int)control.LargeChange;
            set
            {
                control.LargeChange = value;
                control.ViewportSize = value;
                UpdateMaximum();
            }
        }

        /// <summary>
        /// Gets or sets the upper limit of values of the scrollable range.
        /// </summary>
        [DefaultValue(100)]
        public int Maximum
        {
            get { return maximum; }
            set
            {
                maximum = value;
                UpdateMaximum();
            }
        }

        /// <summary>
        /// Gets or sets the lower limit of values of the scrollable range.
        /// </summary>
        [DefaultValue(0)]
        public int Minimum
        {
            get => (int)control.Minimum;
            set => control.Minimum = value;
        }

        /// <summary>
        /// Gets or sets the value to be added to or subtracted from the
        /// <b>Value</b> when the scroll box is moved a small distance.
        /// </summary>
        [DefaultValue(1)]
        public int SmallChange
        {
            get => (int)control.SmallChange;
            set => control.SmallChange = value;
        }

        /// <summary>
        /// Gets or sets a numeric value that represents the current position
        /// of the scroll box on the scroll bar control.
        /// </summary>
        [DefaultValue(0)]
        public int Value
        {
            get => (int)control.Value;
            set { control.Value = value; }
        }

        #endregion Public Properties

        #region Public Events

        /// <summary>
        /// Occurs when the scroll box has been moved by either a mouse or keyboard action.
        /// </summary>
        public event ScrollEventHandler Scroll;

        /// <summary>
        /// Occurs when the <b>Value</b> property has changed,
        /// either by way of the scroll box being moved or programmatically.
        /// </summary>
        public event EventHandler ValueChanged;

        #endregion Public Events

        #region Private Methods

        private void UpdateMaximum()
        {
            control.Maximum = maximum - control.ViewportSize;
        }

        #endregion Private Methods

        #region Protected Methods

        /// <summary>
        /// Raises the <see cref="Scroll"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnScroll(ScrollEventArgs e)
        {
            Scroll?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="ValueChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        #endregion Protected Methods

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ScrollBar"/> class.
        /// </summary>
        public ScrollBar()
        {
            control = new Wpf.Controls.Primitives.ScrollBar();
            SetControl(control);
            UpdateMaximum();
            SmallChange = 1;

            control.Scroll += (s, e) => OnScroll(Helper.GetScrollEventArgs(e, control.Orientation == Wpf.Controls.Orientation.Horizontal));
            control.ValueChanged += (s, e) => OnValueChanged(e);
        }

        #endregion Public Constructors
    }
}
