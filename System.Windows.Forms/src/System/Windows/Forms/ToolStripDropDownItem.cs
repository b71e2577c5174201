/*
 * Base for items that hold a list of sub-items. It declares the drop-down events with their
 * raising methods, and passes image resets and renderer styles on to every item in DropDownItems.
 */
using System;

namespace System.Windows.Forms
{
    public class ToolStripDropDownItem : ToolStripItem
    {
        /// <summary>
        /// Gets the items contained in the <see cref="ToolStripDropDown"/>.
        /// </summary>
        public virtual ToolStripItemCollection DropDownItems { get; }

        public event EventHandler DropDownOpening;
        public event EventHandler DropDownOpened;
        public event ToolStripDropDownClosedEventHandler DropDownClosed;
        public event ToolStripItemClickedEventHandler DropDownItemClicked;

        protected virtual void OnDropDownOpening(EventArgs e) => DropDownOpening?.Invoke(this, e);
        protected virtual void OnDropDownOpened(EventArgs e) => DropDownOpened?.Invoke(this, e);
        protected virtual void OnDropDownClosed(ToolStripDropDownClosedEventArgs e) => DropDownClosed?.Invoke(this, e);
        protected virtual void OnDropDownItemClicked(ToolStripItemClickedEventArgs e) => DropDownItemClicked?.Invoke(this, e);

        /// <summary>
        /// Clears this item's cached image source and then each sub-item's, so they are rebuilt on
        /// next use.
        /// </summary>
        internal override void ResetImage()
        {
            base.ResetImage();

            foreach (ToolStripItem item in DropDownItems)
                item.ResetImage();
        }
        
        /// <summary>
        /// Styles only the sub-items; the item's own control is left to overrides.
        /// </summary>
        public override void ApplyStyle(ToolStripProfessionalRenderer r)
        {
            foreach (ToolStripItem item in DropDownItems)
                item.ApplyStyle(r);
        }

        public ToolStripDropDownItem()
        {
            // Subclasses may override DropDownItems, in which case this collection is not the one
            // returned.
            DropDownItems = new ToolStripItemCollection(this);
        }
    }
}
