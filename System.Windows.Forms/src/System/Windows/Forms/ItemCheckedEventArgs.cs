namespace System.Windows.Forms
{
    /// <summary>
    /// Provides data for the ItemChecked event.
    /// </summary>
    public class ItemCheckedEventArgs : EventArgs
    {
        #region Properties

        /// <summary>
        /// Gets the list view item that is associated with this event.
        /// </summary>
        public ListViewItem Item { get; }
        #endregion

        #region Constructor

        /// <summary>
        /// Initializes a new instance of the <see cref="ItemCheckedEventArgs"/> class.
        /// </summary>
        /// <param name="item">The item whose check state changed.</param>
        public ItemCheckedEventArgs(ListViewItem item)
        {
            // The item is stored as given and cannot be replaced by handlers.
            Item = item;
        }
        #endregion
    }
}
