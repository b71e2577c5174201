namespace Selnoto.Classes
{
    /// <summary>
    /// For all <see cref="JobItem"/> records added to a <see cref="PickingListItem"/>, we need to know if the item was edited.
    /// If the item was edited we need to know how to handle it.
    /// </summary>
    public enum PickingListItemEditType
    {
        /// <summary>
        /// The generated <see cref="JobItem"/>s or manually created <see cref="JobItem"/>s are selected as-is.
        /// </summary>
        Normal = 0,
        /// <summary>
        /// The <see cref="JobItem"/>s have been modified.
        /// </summary>
        Custom = 1,
        Source = Normal
    }
}
