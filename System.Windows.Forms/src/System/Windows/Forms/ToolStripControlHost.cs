namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a <see cref="ToolStripItem"/> that hosts a Control on a <see cref="ToolStrip"/>.
    /// </summary>
    public class ToolStripControlHost : ToolStripItem
    {
        #region Internal Properties

        internal Control HostedControl { get; }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initializes a new instance of the <see cref="ToolStripControlHost"/> class
        /// that hosts the specified control.
        /// </summary>
        /// <param name="c">The control to host.</param>
        public ToolStripControlHost(Control c)
        {
            HostedControl = c;
            // The hosted control's WPF element goes straight into the strip; no item wrapper is
            // placed around it.
            SetControl(c.control);
        }

        #endregion
    }
}
