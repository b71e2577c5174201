namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a panel.
    /// </summary>
    public class SplitterPanel : Panel
    {
        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of the SplitterPanel class.
        /// </summary>
        public SplitterPanel()
        {
        }
        #endregion
    }
}
