using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Forms.Design;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace System.Windows.Forms
{
    [ToolboxItemFilter("System.Windows.Forms", ToolboxItemFilterType.Allow)]
    [ToolboxItem(true)]
    [DefaultEvent("SelectedIndexChanged")]
    [Designer(DesignerConsts.TabControlDesignerAssemblyName)]
    [DefaultProperty("TabPages")]
    [DefaultBindingProperty("Text")]
    [ToolboxBitmap(typeof(TabControl), "TabControl.bmp")]
    public class TabControl : Control
    {

        #region Private Fields

        private TabAppearance appearance;
        private System.Drawing.Size itemSize;

        #endregion

        #region Protected Properties

        /// <summary>
        /// Gets the control representing the tab control.
        /// </summary>
        protected new System.Windows.Controls.TabControl control { get; }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets the TabPageCollection.
        /// </summary>
        public TabPageCollection TabPages { get; }

        /// <summary>
        /// Gets or sets Appearance.
        /// </summary>
        public TabAppearance Appearance
        {
            get => appearance;
            set
            {
                appearance = value;

                // Only Normal appearance draws a border. Other appearances also clear the
                // background.
                control.BorderThickness = new Thickness(value == TabAppearance.Normal ? 1 : 0);
                if (value != TabAppearance.Normal)
                {
                    // Setting Normal again does not restore the cleared background.
                    control.Background = null;
                }
            }
        }

        /// <summary>
        /// Gets or sets ItemSize.
        /// </summary>
        public System.Drawing.Size ItemSize
        {
            get => itemSize;
            set
            {
                // The size is applied only to tabs that exist now. Pages added later keep the
                // toolkit's default size.
                itemSize = value;

                for (int i = 0; i < control.Items.Count; i++)
                {
                    // Every item must be a TabItem, which AddChild ensures by adding only TabPage
                    // controls.
                    var item = (System.Windows.Controls.TabItem)control.Items[i];
                    item.Width = value.Width;
                    item.Height = value.Height;
                }
            }
        }

        /// <summary>
        /// Gets or sets Multiline.
        /// </summary>
        public bool Multiline
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets TabSizeMode.
        /// </summary>
        public TabSizeMode SizeMode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets SelectedIndex.
        /// </summary>
        public int SelectedIndex
        {
            get => control.SelectedIndex;
            set => control.SelectedIndex = value;
        }

        /// <summary>
        /// Gets or sets SelectedTab.
        /// </summary>
        public TabPage SelectedTab
        {
            get
            {
                var tabItem = (System.Windows.Controls.TabItem)control.SelectedItem;
                // The page is found through the item's Tag. This returns null when nothing is
                // selected.
                return tabItem?.Tag as TabPage;
            }
            set
            {
                // A null value throws because its control is read.
                control.SelectedItem = value.control;
            }
        }

        #endregion

        #region Public Events

        /// <summary>
        /// Selecting event.
        /// </summary>
        public event TabControlCancelEventHandler Selecting;

        /// <summary>
        /// Fires when deselecting panel.
        /// </summary>
        /// <param name="e">Event params.</param>
        protected virtual void OnSelecting(TabControlCancelEventArgs e)
        {
            Selecting?.Invoke(this, e);
        }

        #endregion

        #region Internal Methods

        internal override void AddChild(Control child)
        {
            // Only TabPage children can be added. Anything else throws.
            if (!(child is TabPage))
                throw new ArgumentException("child must be of TabPage type");
            control.Items.Add(child.control);
        }

        internal override void SetChildIndex(Control child, int index)
        {
            // Insert is used instead of a move, so the item must not already be in Items.
            control.Items.Insert(index, child.control);
        }

        internal override void RemoveChild(Control child) 
        {
            control.Items.Remove(child.control);
        }

        #endregion

        /// <summary>
        /// Creates an instance of the <see cref="TabControl"/> control.
        /// </summary>
        public TabControl()
        {
            control = new System.Windows.Controls.TabControl();
            SetControl(control);

            // The page collection wraps Controls, so changes to it go through AddChild and
            // RemoveChild.
            TabPages = new TabPageCollection(Controls);

            // The last accepted selection is kept here so that a cancelled Selecting can revert to
            // it. It starts at 0.
            int prevIndex = 0;
            control.SelectionChanged += (sender, e) =>
                {
                    if (!ReferenceEquals(e.OriginalSource, control))
                        return;
                    // The toolkit has already changed the selection when this runs, so the event
                    // args carry the new tab and index.
                    var args = new TabControlCancelEventArgs(SelectedTab, SelectedIndex, false, TabControlAction.Selecting);
                    OnSelecting(args);

                    if (args.Cancel)
                    {
                        if (SelectedIndex != prevIndex)
                        {
                            // Reverting sets the selection again and raises this handler once
                            // more. The check stops the loop when the index already matches.
                            SelectedIndex = prevIndex;
                        }
                        e.Handled = true;
                    }
                    else
                    {
                        prevIndex = SelectedIndex;
                    }
                };
            BackColor = System.Drawing.SystemColors.ControlLightLight;
        }

        /// <summary>
        /// Defines the collection object returned by the <see cref="TabControl.TabPages"/> property.
        /// </summary>
        public class TabPageCollection : WrappedCollection
        {
            #region Protected Fields

            /// <summary>
            /// Items.
            /// </summary>
            protected internal Control.ControlCollection items;
            #endregion

            #region Protected Properties

            /// <inheritdoc/>
            protected override IList InnerList
            {
                get
                {
                    return items;
                }
            }

            #endregion

            #region Public Indexers

            /// <summary>
            /// Gets TabPage by index.
            /// </summary>
            public TabPage this[int index] => items[index] as TabPage;
            #endregion

            #region Public Methods

            /// <summary>
            /// Adds a TabPage.
            /// </summary>
            /// <param name="obj">TabPage.</param>
            public int Add(TabPage obj)
            {
                return items.Add(obj);
            }

            /// <summary>
            /// Adds range of TabPages.
            /// </summary>
            /// <param name="objects">TabPage array.</param>
            public void AddRange(TabPage[] objects)
            {
                // Pages are added one by one in array order. A null array throws.
                foreach (TabPage c in objects)
                    Add(c);
            }

            /// <summary>
            /// Inserts a TabPage.
            /// </summary>
            /// <param name="index">Index.</param>
            /// <param name="obj">TabPage.</param>
            public void Insert(int index, TabPage obj)
            {
                items.Insert(index, obj);
            }

            /// <summary>
            /// Removes a TabPage.
            /// </summary>
            /// <param name="obj">TabPage.</param>
            public void Remove(TabPage obj)
            {
                items.Remove(obj);
            }

            /// <summary>
            /// Removes TabPages by index.
            /// </summary>
            /// <param name="index">Index.</param>
            public void RemoveAt(int index)
            {
                items.RemoveAt(index);
            }

            /// <summary>
            /// Clears collection.
            /// </summary>
            public void Clear()
            {
                items.Clear();
            }

            /// <summary>
            /// Gets index of the TabPage.
            /// </summary>
            /// <param name="obj">TabPage.</param>
            /// <returns>Integer containing an index.</returns>
            public int IndexOf(TabPage obj)
            {
                return items.IndexOf(obj);
            }

            /// <summary>
            /// Gets whether collection contains item.
            /// </summary>
            /// <param name="obj">TabPage.</param>
            public bool Contains(TabPage obj)
            {
                return items.Contains(obj);
            }

            #endregion

            #region Internal Constructors

            /// <summary>
            /// The collection does not copy the list. It keeps the control collection that was
            /// passed in.
            /// </summary>
            internal TabPageCollection(Control.ControlCollection items)
            {
                this.items = items;
            }

            #endregion
        }
    }
}
