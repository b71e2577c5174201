/*
 * Presents a control's Controls list as a typed collection of tool strip items. Reads, removals
 * and lookups go straight to the owner's Controls, so this object keeps no items of its own. Add
 * and Insert also link each new item to the owner (when the owner is itself a ToolStripItem), then
 * refresh the item's image and style.
 */
using FastReport.Utils;

namespace System.Windows.Forms
{
    public class ToolStripItemCollection : WrappedCollection
    {
        private Control owner;

        internal ToolStripItemCollection(Control owner)
        {
            this.owner = owner;
        }

        protected override System.Collections.IList InnerList => owner.Controls;

        /// <summary>
        /// Returns null, rather than throwing, when the control at index is not a ToolStripItem.
        /// </summary>
        public ToolStripItem this[int index] => owner.Controls[index] as ToolStripItem;

        public int Add(ToolStripItem item)
        {
            int result = owner.Controls.Add(item);
            item.SetOwnerItem(owner as ToolStripItem);
            item.ResetImage();
            item.ApplyStyle();
            return result;
        }

        public void AddRange(ToolStripItem[] items)
        {
            foreach (ToolStripItem item in items)
            {
                Add(item);
            }
        }

        public void Insert(int index, ToolStripItem item)
        {
            owner.Controls.Insert(index, item);
            item.SetOwnerItem(owner as ToolStripItem);
            item.ResetImage();
            item.ApplyStyle();
        }

        public int IndexOf(ToolStripItem item)
        {
            return owner.Controls.IndexOf(item);
        }

        public void Clear()
        {
            owner.Controls.Clear();
        }

        public bool Contains(ToolStripItem item)
        {
            return owner.Controls.Contains(item);
        }

        public void Remove(ToolStripItem item)
        {
            owner.Controls.Remove(item);
        }

        public void RemoveAt(int index)
        {
            owner.Controls.RemoveAt(index);
        }
    }
}
