using System.Collections;
using System.Windows.Data;
using System.Windows.Markup;

namespace System.Windows.Forms
{
  /// <summary>
  /// Displays a <see cref="System.Windows.Forms.ListBox"/> control 
  /// in which a check box is displayed to the left of each item.
  /// </summary>
  public class CheckedListBox : ListBox
  {
    #region InternalClasses

    /// <summary>
    /// Collection of checked item indexes.
    /// </summary>
    public class CheckedIndexCollection : CollectionBase
    {
      /// <summary>
      /// Read-only to callers. Only the owner fills it, through the internal Add.
      /// </summary>
      private static string message = "Collection is read only.";
      /// <summary>
      /// Gets the index of the item at a specified position in the collection.
      /// </summary>
      public int this[int index]
      {
        get { return (int)List[index]; }
      }

      /// <summary>
      /// Called only while the owner rebuilds its cache.
      /// </summary>
      internal void Add(int index)
      {
        List.Add(index);
      }

      /// <summary>
      /// Not supported
      /// </summary>
      public void Clear()
      {
        throw new NotSupportedException(message);
      }

      /// <summary>
      /// Not supported
      /// </summary>
      public void RemoveAt(int index)
      {
        throw new NotSupportedException(message);
      }
    }

    /// <summary>
    /// Collection of checked items.
    /// </summary>
    public class CheckedItemCollection : CollectionBase
    {
      private static string message = "Collection is read only.";
      /// <summary>
      /// Gets the item at a specified position in the collection.
      /// </summary>
      public object this[int index]
      {
        get
        {
          // The list holds Item wrappers, and the indexer hands back the user's value.
          Item item = (Item)List[index];
          return item.Value;
        }
      }

      internal void Add(object obj)
      {
        List.Add(obj);
      }

      /// <summary>
      /// Not supported
      /// </summary>
      public void Clear()
      {
        throw new NotSupportedException(message);
      }

      /// <summary>
      /// Not supported
      /// </summary>
      public void RemoveAt(int index)
      {
        throw new NotSupportedException(message);
      }

      /// <summary>
      /// Returns an enumerator that can iterate through the items collection.
      /// </summary>
      /// <returns>An enumerator for the items in the collection.</returns>
      public new IEnumerator GetEnumerator()
      {
        foreach (Item item in List)
        {
          yield return item.Value;
        }
      }
    }
    #endregion

    #region Private Fields
    /// <summary>
    /// Both caches are built lazily on first read. They are set to null whenever items or check
    /// states change, and rebuilt on the next read.
    /// </summary>
    private CheckedItemCollection checkedItems;
    private CheckedIndexCollection checkedIndices;

    #endregion


    #region Internal Classes

    /// <summary>
    /// Wrapper for each list entry. The data template binds its IsChecked to the row's check box
    /// and its Value to the row's text.
    /// </summary>
    private class Item : INotifyPropertyChangedImpl, IComparable
    {
      /// <summary>
      /// Starts as null (indeterminate). Adding an item as Unchecked therefore still raises
      /// ItemCheck, from Indeterminate to Unchecked.
      /// </summary>
      private bool? isChecked;

      private CheckedListBox owner { get; }

      internal object Value { get; set; }

      public bool? IsChecked
      {
        get => isChecked;
        set
        {
          if (isChecked != value)
          {
            // ItemCheck fires before the new value is stored. Handlers see the new state only in
            // the args, while the item and the CheckedItems list still hold the old state.
            owner.OnItemCheck(new ItemCheckEventArgs(owner.Items.IndexOfItem(this), BoolToCheckState(value), BoolToCheckState(isChecked)));

            RaiseAndSetIfChanged(ref isChecked, value);
            owner.ClearCheckedItems();
          }
        }
      }

      /// <summary>
      /// Any state other than Unchecked or Checked maps to null, shown as indeterminate.
      /// </summary>
      private bool? CheckStateToBool(CheckState check)
      {
        switch (check)
        {
          case CheckState.Unchecked: return false;
          case CheckState.Checked: return true;
        }

        return null;
      }

      private CheckState BoolToCheckState(bool? check)
      {
        if (check == false)
          return CheckState.Unchecked;

        if (check == true)
          return CheckState.Checked;

        return CheckState.Indeterminate;
      }

      public void SetState(CheckState check)
      {
        IsChecked = CheckStateToBool(check);
      }

      internal Item(CheckedListBox owner, object value)
      {
        this.owner = owner;
        Value = value;
      }

      /// <summary>
      /// Returns -1 when the value is not IComparable or the argument is not an Item.
      /// </summary>
      public int CompareTo(object obj)
      {
        if (Value is IComparable comparable && obj is Item item)
          return comparable.CompareTo(item.Value);

        return -1;
      }
    }

    #endregion

    #region ObjectCollection
    /// <summary>
    /// Represents the collection of items in the list.
    /// </summary>
    public class ObjectCollection : CollectionBase
    {
      private CheckedListBox owner { get; }

      /// <summary>
      /// This is the inner WPF list's own item collection, so changes show in the control directly.
      /// </summary>
      private IList items { get; }

      /// <summary>
      /// Gets the item at a specified position in the collection.
      /// </summary>
      public object this[int index] => (items[index] as Item)?.Value;

      /// <summary>
      /// Gets the number of items in the collection.
      /// </summary>
      public int Count => items.Count;

      /// <summary>
      /// Adds an item to the collection with a specified check state.
      /// </summary>
      /// <param name="obj">The item to add.</param>
      /// <param name="check"><see cref="CheckState"/> value.</param>
      public void Add(object obj, CheckState check)
      {
        // The item is added before its state is set. This lets ItemCheck find its index. The
        // caches are cleared last.
        Item item = new Item(owner, obj);
        items.Add(item);
        item.SetState(check);
        owner.ClearCheckedItems();
      }

      /// <summary>
      /// Adds an item to the collection with a boolean value indicating whether the added item should be checked.
      /// True indicates the item is checked; otherwise, false.
      /// </summary>
      /// <param name="obj">The item to add.</param>
      /// <param name="isChecked">Is item checked.</param>
      public void Add(object obj, bool isChecked)
      {
        Add(obj, isChecked ? CheckState.Checked : CheckState.Unchecked);
      }

      /// <summary>
      /// Adds an item to the collection.
      /// </summary>
      /// <param name="obj">The item to add.</param>
      public void Add(object obj)
      {
        Add(obj, false);
      }

      /// <summary>
      /// Adds an array of items to the collection.
      /// </summary>
      public void AddRange(object[] objects)
      {
        foreach (object obj in objects)
          Add(obj);
      }

      /// <summary>
      /// Inserts an item into the collection at a specified index.
      /// </summary>
      public void Insert(int index, object obj)
      {
        Item item = new Item(owner, obj);
        items.Insert(index, item);
        // Inserted items always start unchecked.
        item.SetState(CheckState.Unchecked);
        owner.ClearCheckedItems();
      }

      /// <summary>
      /// Removes the first occurrence of a specified item from the collection.
      /// </summary>
      public void Remove(object obj)
      {
        int index = IndexOf(obj);
        if (index != -1)
          RemoveAt(index);
      }

      /// <summary>
      /// Removes the item at the specified index.
      /// </summary>
      public void RemoveAt(int index)
      {
        items.RemoveAt(index);
        owner.ClearCheckedItems();
      }

      /// <summary>
      /// Removes all items from the collection.
      /// </summary>
      public void Clear()
      {
        items.Clear();
        owner.ClearCheckedItems();
      }

      /// <summary>
      /// Determines the index of a specific item in the collection.
      /// </summary>
      public int IndexOf(object obj)
      {
        // Compares with Equals, so a separately boxed equal number or a distinct equal string is found.
        for (int i = 0; i < Count; i++)
        {
          if (Equals(this[i], obj))
            return i;
        }

        return -1;
      }

      /// <summary>
      /// Determines whether the specified object in collection.
      /// </summary>
      public bool Contains(object obj)
      {
        return IndexOf(obj) != -1;
      }

      /// <summary>
      /// Looks up the Item wrapper, not the user's value.
      /// </summary>
      internal int IndexOfItem(object item)
      {
        return items.IndexOf(item);
      }

      internal ObjectCollection(CheckedListBox owner, IList items)
      {
        this.owner = owner;
        this.items = items;
      }

      /// <summary>
      /// Returns an enumerator that can iterate through the items collection.
      /// </summary>
      public new IEnumerator GetEnumerator()
      {
        foreach (Item item in items)
          yield return item.Value;
      }        
    }
    #endregion
    #region Public Properties

    /// <summary>
    /// Gets a collection representing the items contained in this System.Windows.Forms.CheckedListBox (System.Windows.Forms.CheckedListBox.ObjectCollection) .
    /// </summary>
    public new ObjectCollection Items { get; }

    /// <summary>
    /// Gets or sets the currently selected item in the ListBox control. 
    /// </summary>
    public object SelectedItem
    {
      get
      {
        // -1 means there is no selection.
        if (SelectedIndex != -1)
          return Items[SelectedIndex];
        
        return null;
      }
      set
      {
        // A value not in the list gives -1 and clears the selection.
        SelectedIndex = Items.IndexOf(value);
      }
    }

    /// <summary>
    /// Gets the collection of checked items in the System.Windows.Forms.CheckedListBox.
    /// </summary>
    public CheckedItemCollection CheckedItems
    {
      get
      {
        if (checkedItems == null)
          BuildCheckedItems();

        return checkedItems;
      }
    }


    /// <summary>
    /// Gets the indexes of currently checked items.
    /// </summary>
    public CheckedIndexCollection CheckedIndices
    {
      get
      {
        if (checkedIndices == null)
          BuildCheckedIndices();
        return checkedIndices;
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the System.Windows.Forms.CheckBox of
    /// an item checked will be checked or unchecked when the item is clicked.
    /// </summary>
    public bool CheckOnClick { get; set; }

    #endregion

    #region Events
    /// <summary>
    /// Occurs when the checked state of an item changes. 
    /// </summary>
    public event ItemCheckEventHandler ItemCheck;
    #endregion

    #region Private Methods

    private void BuildCheckedItems()
    {
      checkedItems = new CheckedItemCollection();
      for (int i = 0; i < control.Items.Count; i++)
      {
        Item item = control.Items[i] as Item;
        // Only Checked counts. Indeterminate (null) is left out.
        if (item.IsChecked.GetValueOrDefault())
          checkedItems.Add(item);
      }
    }


    private void BuildCheckedIndices()
    {
      checkedIndices = new CheckedIndexCollection();
      for (int i = 0; i < control.Items.Count; i++)
      {
        Item item = control.Items[i] as Item;
        if (item.IsChecked.GetValueOrDefault())
          checkedIndices.Add(i);
      }
    }


    /// <summary>
    /// Invalidates both caches. They are rebuilt on the next read.
    /// </summary>
    private void ClearCheckedItems()
    {
      checkedItems = null;
      checkedIndices = null;
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Returns the item at the specified index.
    /// </summary>
    protected internal override object GetItem(int index)
    {
      // Returns the unwrapped user value, not the Item wrapper.
      return Items[index];
    }

    /// <summary>
    /// Raises the <see cref="E:System.Windows.Forms.CheckedListBox.ItemCheck"/> event.
    /// </summary>
    protected virtual void OnItemCheck(ItemCheckEventArgs args)
    {
      // The caches are dropped before handlers run. A handler that reads CheckedItems rebuilds it
      // from states that do not yet include this change.
      ClearCheckedItems();
      ItemCheck?.Invoke(this, args);
    }
    #endregion

    #region Public Methods

    /// <summary>
    /// Sets the <see cref="T:System.Windows.Forms.CheckState"/> of the item at the specified index.
    /// </summary>
    public void SetItemCheckState(int index, CheckState value)
    {
      Item item = (Item)control.Items[index];
      item.SetState(value);
    }

    /// <summary>
    /// Sets a value indicating whether the specified item is checked.
    /// This method should be used to check an item without invoking the <see cref="E:System.Windows.Forms.CheckedListBox.ItemCheck"/>.
    /// </summary>
    /// <param name="index">The index of the item.</param>
    /// <param name="value">True to check the item; otherwise, false.</param>
    public void SetItemChecked(int index, bool value)
    {
      SetItemCheckState(index, value ? CheckState.Checked : CheckState.Unchecked);
    }
    #endregion


    /// <summary>
    /// The text is not hit-testable, so clicks on it fall through to the row, while the check box
    /// takes its own clicks.
    /// </summary>
    private static string template =  "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>"+
         "<StackPanel Orientation=\"Horizontal\"><CheckBox IsChecked = \"{Binding IsChecked}\"/>" +
         "<TextBlock Text=\"{Binding Value}\" Margin=\"2,0,0,0\" IsHitTestVisible=\"False\"/>" +
         "</StackPanel></DataTemplate>";
    private static DataTemplate dataTemplate = XamlReader.Parse(template) as DataTemplate;

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="CheckedListBox"/> class.
    /// </summary>
    public CheckedListBox()
    {
      // Items wraps the WPF list, so every entry added through it is an Item wrapper.
      control.ItemTemplate = dataTemplate;
            Items = new ObjectCollection(this, control.Items);
    }
    #endregion
  }

}
