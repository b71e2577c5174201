using System.Windows.Controls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a common horizontal Windows scroll bar.
    /// </summary>
    public class HScrollBar : ScrollBar
    {
        #region Public Methods
        
        /// <summary>
        /// Initializes a new instance of the <see cref="HScrollBar"/> class.
        /// </summary>
        public HScrollBar()
            : base()
        {
            // The base scroll bar is created first, and only then is its orientation changed to
            // horizontal.
            control.Orientation = System.Windows.Controls.Orientation.Horizontal;
        }
        
        #endregion
    }
}
