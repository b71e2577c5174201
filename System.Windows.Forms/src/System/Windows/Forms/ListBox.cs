using System.Collections;
using System.Collections.Generic;
using System.Windows;
using CustomControls;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a lightweight Windows list box control.
    /// </summary>
    public class ListBox : ListControl
    {
        /// <summary>
        /// Specifies that no index is selected.
        /// </summary>
        public const int NoMatches = -1;

        /// <summary>
        /// A cache that is built from the platform selection when first read and dropped on every
        /// selection change.
        /// </summary>
        private SelectedIndexCollection selectedIndices;
        private DrawMode drawMode;
        private SelectionMode selectionMode;
        private bool horizontalScrollbar;

        /// <summary>
        /// Gets the underlying WPF control.
        /// </summary>
        protected new OwnerDrawListBox control { get; }

        /// <summary>
        /// Gets the items selected in the control's list.
        /// </summary>
        public SelectedObjectCollection SelectedItems { get; }
        
        /// <summary>
        /// Gets the items selected in the control's list.
        /// </summary>
        public SelectedIndexCollection SelectedIndices
        {
            get
            {
                if (selectedIndices == null)
                    BuildSelectedIndices();
                return selectedIndices;
            }
        }
        
        /// <summary>
        /// Gets or sets the height of an item in the <b>ListBox.</b>.
        /// </summary>
        public int ItemHeight
        {
            // The platform control stores the height in device-independent units; at a scale of
            // 1.25, a stored 16 reads as 20 pixels.
            get => (int)(control.ItemHeight * DpiScale);
            set => control.ItemHeight = (int)(value / DpiScale);
        }

        /// <summary>
        /// Gets or sets the mode for drawing the items of the <see cref="ListBox"/>.
        /// </summary>
        public DrawMode DrawMode
        {
            get => drawMode; 
            set
            {
                drawMode = value;
                // Every mode other than Normal turns on owner drawing.
                control.OwnerDraw = (drawMode != DrawMode.Normal);
            }
        }

        /// <summary>
        /// Gets or sets the method by which items are selected in the <see cref="ListBox"/>.
        /// </summary>
        public SelectionMode SelectionMode
        {
            get => selectionMode; 
            set
            {
                selectionMode = value;
                // The classic One and None modes both become a single selection.
                control.SelectionMode = value switch
                {
                    SelectionMode.MultiSimple => System.Windows.Controls.SelectionMode.Multiple,
                    SelectionMode.MultiExtended => System.Windows.Controls.SelectionMode.Extended,
                    _ => System.Windows.Controls.SelectionMode.Single,
                };
            }
        }
        
        /// <summary>
        /// Gets or sets the zero-based index of the first visible item in the list.
        /// </summary>
        public int TopIndex
        {
            // This reports the selected index, not the first visible row.
            get => SelectedIndex;
            set 
            { 
                if (value != NoMatches)
                    control.ScrollIntoView(Items[value]);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether a horizontal scroll bar is displayed in the control.
        /// </summary>
        public bool HorizontalScrollbar
        {
            get => horizontalScrollbar; 
            set 
            {
                horizontalScrollbar = value;
                control.SetValue(System.Windows.Controls.ScrollViewer.HorizontalScrollBarVisibilityProperty, 
                    value ? System.Windows.Controls.ScrollBarVisibility.Visible : System.Windows.Controls.ScrollBarVisibility.Hidden);
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether, when the tab character is encountered, 
        /// it is expanded to the next tab stop, as opposed to being displayed as a non-spacing character.
        /// </summary>
        public bool UseTabStops { get; set; }

        /// <summary>
        /// Gets or sets the width of columns in a multicolumn <see cref="ListBox"/>.
        /// </summary>
        public int ColumnWidth { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the <see cref="ListBox"/> supports multiple columns.
        /// </summary>
        public bool MultiColumn { get; set; }
        
        /// <summary>
        /// Occurs when a visual aspect of an owner-drawn <see cref="ListBox"/> changes.
        /// </summary>
        public event DrawItemEventHandler DrawItem;

        /// <summary>
        /// Occurs when the height of a list box item is determined.
        /// </summary>
        public event MeasureItemEventHandler MeasureItem;

        private void ListBox_MouseDown(object sender, Input.MouseButtonEventArgs e)
        {
            // MouseDown is only raised for clicks that land on an item, since empty space has no
            // DataContext.
            if (control.InputHitTest(e.GetPosition(control)) is FrameworkElement r && r.DataContext != null)
                OnMouseDown(Helper.GetMouseEventArgs(control, e));
        }

        private void BuildSelectedIndices()
        {
            selectedIndices = new SelectedIndexCollection(this);
            for (var i = 0; i < control.SelectedItems.Count; i++)
            {
                var item = control.SelectedItems[i];
                // If the same item appears twice, IndexOf gives the first position both times.
                selectedIndices.AddInternal(control.Items.IndexOf(item));
            }
        }

        /// <summary>
        /// Raises the <see cref="DrawItem"/> event.
        /// </summary>
        /// <param name="e">A <see cref="DrawItemEventArgs"/> that contains the event data.</param>
        protected virtual void OnDrawItem(DrawItemEventArgs e)
        {
            DrawItem?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="MeasureItem"/> event.
        /// </summary>
        /// <param name="e">A <see cref="MeasureItemEventArgs"/> that contains the event data.</param>
        protected virtual void OnMeasureItem(MeasureItemEventArgs e)
        {
            MeasureItem?.Invoke(this, e);
        }

        /// <inheritdoc/>
        protected override void OnSelectionChanged(EventArgs e)
        {
            base.OnSelectionChanged(e);
            // Keeps the selected item visible.
            control.ScrollIntoView(SelectedItem);
            // The cached index list is now stale, so it is dropped and rebuilt on the next read.
            selectedIndices = null;
        }

        /// <summary>
        /// Unselects all items in the <see cref="ListBox"/>.
        /// </summary>
        public void ClearSelected()
        {
            control.SelectedItems.Clear();
        }

        /// <summary>
        /// Sets the specified index to the given selected state, and optionally clears any previous selections in the list.
        /// </summary>
        /// <param name="index">The zero-based index of the item you want to select or unselect.</param>
        /// <param name="selected">true to select the specified item; otherwise, false.</param>
        public void SetSelected(int index, bool selected)
        {
            // The item is looked up by value, so when equal items appear more than once, the first
            // copy is the one changed.
            var item = Items[index];
            if (selected)
                control.SelectedItems.Add(item);
            else
                control.SelectedItems.Remove(item);
        }

        /// <summary>
        /// Returns the zero-based index of the item at the specified location.
        /// </summary>
        /// <param name="x">The x-coordinate of the location to search for the item (expressed in client coordinates). </param>
        /// <param name="y">The y-coordinate of the location to search for the item (expressed in client coordinates).</param>
        public int IndexFromPoint(int x, int y)
        {
            object item = null;
            // Pixel coordinates are turned into device-independent units before the hit test.
            if (control.InputHitTest(new Point(x / DpiScale, y / DpiScale)) is FrameworkElement e)
                item = e.DataContext;
            // Returns NoMatches when the point hits nothing or hits an element without a
            // DataContext.
            return item == null ? NoMatches : Items.IndexOf(item);
        }

        /// <summary>
        /// Returns the zero-based index of the item at the specified location.
        /// </summary>
        /// <param name="pos">A <see cref="Point"/> that contains the x and y co-ordinate </param>
        public int IndexFromPoint(System.Drawing.Point pos)
        {
            return IndexFromPoint(pos.X, pos.Y);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ListBox"/> class.
        /// </summary>
        public ListBox()
        {
            control = new OwnerDrawListBox();
            SetControl(control);
            SelectedItems = new SelectedObjectCollection(control.SelectedItems);

            control.DrawItem += (object sender, DrawItemEventArgs e) => OnDrawItem(e);
            control.MeasureItem += (object sender, MeasureItemEventArgs e) => OnMeasureItem(e);
            // Setting handledEventsToo to true is needed because the list box marks the mouse-down
            // as handled during selection.
            control.AddHandler(UIElement.MouseDownEvent, new Input.MouseButtonEventHandler(ListBox_MouseDown), true);
            control.MouseDoubleClick += (object s, Input.MouseButtonEventArgs e) =>
            {
                OnMouseDoubleClick(Helper.GetMouseEventArgs(control, e));
                OnDoubleClick(EventArgs.Empty);
            };

            // Assigned through the property, so the platform scroll bar is actually hidden from
            // the start.
            HorizontalScrollbar = false;
            Width = 120;
            Height = 96;
        }

        /// <summary>
        /// Represents the collection of selected indexes in the <see cref="ListBox"/>.
        /// </summary>
        public class SelectedIndexCollection : CollectionBase
        {
            private ListBox owner;

            /// <summary>
            /// Gets the zero-based index of the selected item in the collection.
            /// </summary>
            public int this[int index] => (int)List[index];

            /// <summary>
            /// Selects the item at the specified zero-based index and adds it to the current selection.
            /// </summary>
            /// <param name="index">An integer that specifies the index of the item to select.</param>
            public void Add(int index)
            {
                // Selects by item value; the cached indices are refreshed by the SelectionChanged
                // event that follows.
                owner.SelectedItems.Add(owner.Items[index]);
            }

            /// <summary>
            /// Adds the specified index to the collection without changing the selection.
            /// </summary>
            /// <param name="index">The index to add.</param>
            public void AddInternal(int index) => List.Add(index);

            /// <summary>
            /// Removes the item at the specified zero-based index from the collection of selected items.
            /// </summary>
            /// <param name="index">An integer that specifies the index of the item to deselect.</param>
            public void Remove(int index)
            {
                owner.SelectedItems.Remove(owner.Items[index]);
            }

            /// <summary>
            /// Removes all items from the collection of selected items.
            /// </summary>
            public void Clear()
            {
                owner.SelectedItems.Clear();
            }

            /// <summary>
            /// Determines the location of a specified item in the collection.
            /// </summary>
            /// <param name="selectedIndex">An integer that represents a zero-based index associated with an item.</param>
            public int IndexOf(int selectedIndex) => List.IndexOf(selectedIndex);

            /// <summary>
            /// Determines whether the specified value is located in the collection.
            /// </summary>
            /// <param name="selectedIndex">An integer representing a zero-based index associated with an item.</param>
            public bool Contains(int selectedIndex) => IndexOf(selectedIndex) != NoMatches;

            internal SelectedIndexCollection(ListBox owner) => this.owner = owner;
        }

        /// <summary>
        /// Represents the collection of all selected items contained in the <see cref="ListBox"/>.
        /// </summary>
        public class SelectedObjectCollection : ObjectCollectionBase
        {
            internal SelectedObjectCollection(IList items) : base(items)
            {
            }
        }
    }
}
