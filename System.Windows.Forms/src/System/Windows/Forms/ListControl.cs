using System.Collections;
using System.Windows.Controls.Primitives;

namespace System.Windows.Forms
{
    /// <summary>
    /// Represents a base class for controls that contain a list of items.
    /// </summary>
    public class ListControl : Control
    {
        private bool sorted;

        /// <summary>
        /// Gets the underlying WPF control.
        /// </summary>
        protected Selector control { get; private set; }

        /// <summary>
        /// Gets a collection of the items contained in a list bound
        /// to the data source.
        /// </summary>
        public ObjectCollection Items { get; private set; }

        /// <summary>
        /// Gets or sets the index specifying the currently selected item.
        /// </summary>
        public int SelectedIndex
        {
            get => control.SelectedIndex; 
            set => control.SelectedIndex = value;
        }

        /// <summary>
        /// Gets or sets the current selected item.
        /// </summary>
        public object SelectedItem 
        {
            get => control.SelectedItem;
            set => control.SelectedItem = value;
        }
        
        /// <summary>
        /// Gets or sets whether to apply formatting to the text displayed in the ListControl.
        /// </summary>
        public bool FormattingEnabled { get; set; }
        
        /// <summary>
        /// Determines whether the <see cref="ListControl"/> should resize to avoid showing partial items.
        /// </summary>
        public bool IntegralHeight { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the items in the control are sorted alphabetically.
        /// </summary>
        public bool Sorted
        {
            get => sorted;
            set 
            { 
                if (value != sorted)
                {
                    sorted = value;
                    if (value)
                        control.Items.SortDescriptions.Add(new System.ComponentModel.SortDescription("", System.ComponentModel.ListSortDirection.Ascending));
                    else
                        control.Items.SortDescriptions.Clear();
                }
            }
        }

        /// <summary>
        /// Gets or sets the object that is the data source for this <see cref="ListControl"/>.
        /// </summary>
        public object DataSource
        {
            get => control.ItemsSource;
            set
            {
                // The platform control refuses a new ItemsSource while Items has direct entries,
                // so they are cleared first when no source is bound.
                if (control.ItemsSource == null)
                    control.Items.Clear();
                // A value that is not enumerable becomes null and unbinds the list.
                control.ItemsSource = value as IEnumerable;
            }
        }
        
        /// <summary>
        /// Occurs when the <see cref="SelectedIndex"/> property has changed.
        /// </summary>
        public event EventHandler SelectedIndexChanged;

        /// <summary>
        /// Occurs when the selected value has changed.
        /// </summary>
        public event EventHandler SelectedValueChanged;

        /// <summary>
        /// Raises the <see cref="SelectedIndexChanged"/> and <see cref="SelectedValueChanged"/> events.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnSelectionChanged(EventArgs e)
        {
            OnSelectedIndexChanged(e);
            OnSelectedValueChanged(e);
        }

        /// <summary>
        /// Raises the <see cref="SelectedIndexChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnSelectedIndexChanged(EventArgs e)
        {
            // No change is reported while the list is empty, so clearing the items raises no
            // event.
            if (Items.Count > 0)
                SelectedIndexChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Raises the <see cref="SelectedValueChanged"/> event.
        /// </summary>
        /// <param name="e">An <see cref="EventArgs"/> that contains the event data.</param>
        protected virtual void OnSelectedValueChanged(System.EventArgs e)
        {
            if (Items.Count > 0)
                SelectedValueChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Assigns WPF control to this wrapper.
        /// </summary>
        /// <param name="control">The control to assign.</param>
        protected void SetControl(Selector control)
        {
            // note: this will set the "Tag" property to this wrapper
            base.SetControl(control);
            this.control = control;
            control.SelectionChanged += (object sender, System.Windows.Controls.SelectionChangedEventArgs e) =>
            {
                OnSelectionChanged(e);
            };

            // Items wraps the platform collection itself, so there is no copy to keep in sync.
            Items = new ObjectCollection(control.Items);
        }
        
        /// <summary>
        /// Returns an item from a <b>ListControl.ObjectCollection</b>.
        /// </summary>
        /// <param name="index">The index of the item from which to retrieve text.</param>
        /// <returns>The text representation of the object specified by the index.</returns>
        protected internal virtual object GetItem(int index)
        {
            return Items[index];
        }
        
        /// <summary>
        /// Finds the first item in the combo box that matches the specified string. 
        /// </summary>
        /// <param name="text">The <see cref="String"/> to search for.</param>
        /// <returns>The zero-based index of the first item found; returns -1 if no match is found. </returns>
        public int FindStringExact(string text)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // The comparison is exact and case-sensitive; an item whose ToString returns null
                // throws here.
                if (GetItem(i).ToString() == text)
                    return i;
            }
            return -1;
        }
        
        /// <summary>
        /// Finds the first item that starts with the specified text.
        /// </summary>
        /// <param name="text">The <see cref="String"/> to search for.</param>
        /// <returns>The zero-based index of the first item found; returns -1 if no match is found. </returns>
        public int FindString(string text)
        {
            for (int i = 0; i < Items.Count; i++)
            {
                // An empty text matches the first item, and so does a null text, which throws
                // instead.
                if (GetItem(i).ToString().StartsWith(text, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Returns the text representation of the specified item from the  <see cref="ListControl.ObjectCollection"/>.
        /// </summary>
        /// <param name="item">The object from which to retrieve the text.</param>
        /// <returns>The result of calling the item's ToString method, or an empty string.</returns>
        public string GetItemText(object item)
        {
            return item?.ToString() ?? "";
        }
        
        /// <summary>
        /// Provided for compatibility; does nothing.
        /// </summary>
        public void BeginUpdate()
        {
        }
        
        /// <summary>
        /// Provided for compatibility; does nothing.
        /// </summary>
        public void EndUpdate()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ListControl"/> class.
        /// </summary>
        public ListControl()
        {
        }

        /// <summary>
        /// Represents the collection of items in a <see cref="ListControl"/>.
        /// </summary>
        public class ObjectCollection : ObjectCollectionBase
        {
            internal ObjectCollection(IList items) : base(items)
            {
            }
        }
    }
}
