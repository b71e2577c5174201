/*
 * Wraps a WPF list view in a Windows Forms style API. The ListView class owns the inner control, a
 * GridView that is shown only in Details view, and collections for items, columns, groups and
 * selection. Items is a BindingList set as the inner control's ItemsSource, and each ListViewItem
 * raises property changes that the column bindings and cell template read. Selection state lives
 * on each item and is pushed back through DoItemSelect into SelectedItems, which raises
 * SelectedIndexChanged. Mouse handlers set up in the constructor turn preview down, move and up
 * events into click, double-click, drag and label-edit calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using CustomControls;
using GridViewColumn = System.Windows.Controls.GridViewColumn;

namespace System.Windows.Forms
{
  public class ListView : Control
  {
    public class CheckedIndexCollection : CollectionBase
    {
    }

    public class CheckedListViewItemCollection : CollectionBase
    {
    }

    /// <summary>
    /// Keeps InnerList and the GridView's column list in step, so position i in one is position i
    /// in the other; Add, Remove, RemoveAt and Clear each change both lists.
    /// </summary>
    public class ColumnHeaderCollection : CollectionBase
    {
      private ListView owner;

      public ColumnHeader this[int index]
      {
        get
        {
          return InnerList[index] as ColumnHeader;
        }
      }

      public void Add(ColumnHeader column)
      {
        // The owner is set before anything reads Width, because Width scales by the owner's
        // DpiScale.
        column.SetOwner(owner);
        // The binding index is the count before insertion, so the first column added gets the
        // image-and-text cell template and the third column added binds to SubItems[2].Text.
        column.SetBinding(InnerList.Count);
        InnerList.Add(column);
        owner.GridView.Columns.Add(column.column);
      }

      public void Add(string text)
      {
        Add(new ColumnHeader() { Text = text });
      }

      public void AddRange(ColumnHeader[] items)
      {
        foreach (var item in items)
          Add(item);
      }

      public void Remove(ColumnHeader column)
      {
        InnerList.Remove(column);
        owner.GridView.Columns.Remove(column.column);
      }

      public void RemoveAt(int index)
      {
        InnerList.RemoveAt(index);
        owner.GridView.Columns.RemoveAt(index);
      }

      public void Clear()
      {
        InnerList.Clear();
        owner.GridView.Columns.Clear();
      }

      public int IndexOf(ColumnHeader column)
      {
        return InnerList.IndexOf(column);
      }

      internal ColumnHeaderCollection(ListView owner)
      {
        this.owner = owner;
      }
    }

    /// <summary>
    /// As a BindingList it raises list-change notifications that the inner control follows through
    /// ItemsSource. The methods here hide the base ones rather than override them, so the owner's
    /// selection bookkeeping runs only when they are called through this type.
    /// </summary>
    public class ListViewItemCollection : BindingList<ListViewItem>
    {
      private ListView owner { get; }

      public new ListViewItem Add(ListViewItem item)
      {
        base.Add(item);
        // The owner is attached after insertion. An item that is already marked Selected when it
        // is added is pushed into SelectedItems here, because its IsSelected setter had no owner
        // to notify earlier.
        item.SetOwner(owner);
        if (item.Selected)
          owner.DoItemSelect(item);
        return item;
      }

      public ListViewItem Add(string text)
      {
        // An image index of -1 means no image, so ImageSource stays null for this item.
        return Add(text, -1);
      }

      public ListViewItem Add(string text, int imageIndex)
      {
        return Add(new ListViewItem() { Text = text, ImageIndex = imageIndex });
      }

      public void AddRange(ListViewItem[] items)
      {
        foreach (var item in items)
          Add(item);
      }

      public new void Remove(ListViewItem item)
      {
        // Selection is updated while the item is still in the list, and SelectionChanged fires
        // only if the item was actually selected.
        owner.DoItemRemove(item);
        base.Remove(item);
      }

      public new void RemoveAt(int index)
      {
        // The item is fetched by index before removal, because after removal that index no longer
        // refers to it.
        owner.DoItemRemove(this[index]);
        base.RemoveAt(index);
      }

      public new void Clear()
      {
        // The selection is emptied without raising SelectedIndexChanged.
        owner.DoItemsClear();
        base.Clear();
      }

      internal ListViewItemCollection(ListView owner)
      {
        this.owner = owner;
      }
    }

    /// <summary>
    /// Computes indices on every access from SelectedItems, so the values follow each item's
    /// current position in Items. For example, if the first selected item is third in Items,
    /// this[0] returns 2.
    /// </summary>
    public class SelectedIndexCollection : WrappedCollection
    {
      private readonly ListView owner;

      protected override IList InnerList
      {
        get
        {
          return owner.SelectedItems;
        }
      }

      public int this[int index]
      {
        get
        {
          return (InnerList[index] as ListViewItem).Index;
        }
      }

      internal SelectedIndexCollection(ListView owner)
      {
        this.owner = owner;
      }
    }

    /// <summary>
    /// Holds the selected items in the order they were selected. The Internal methods change only
    /// this list, while the public Clear also clears the inner control's selection.
    /// </summary>
    public class SelectedListViewItemCollection : WrappedCollection
    {
      private ListView owner;
      private List<ListViewItem> selectedItems;

      protected override IList InnerList
      {
        get
        {
          return selectedItems;
        }
      }

      public ListViewItem this[int index]
      {
        get
        {
          return (ListViewItem)InnerList[index];
        }
      }

      internal void InternalAdd(ListViewItem item)
      {
        selectedItems.Add(item);
      }

      internal bool InternalRemove(ListViewItem item)
      {
        return selectedItems.Remove(item);
      }

      internal void InternalClear()
      {
        selectedItems.Clear();
      }

      new public void Clear()
      {
        InnerList.Clear();
        owner.control.SelectedItems.Clear();
      }

      public bool Contains(ListViewItem item)
      {
        return InnerList.Contains(item);
      }

      public int IndexOf(ListViewItem item)
      {
        return InnerList.IndexOf(item);
      }

      internal SelectedListViewItemCollection(ListView owner)
      {
        this.owner = owner;
        selectedItems = new List<ListViewItem>();
      }
    }

    /// <summary>
    /// Reset on each mouse down and set by a left-button drag; when it is set, the mouse-up handler
    /// skips click handling.
    /// </summary>
    private bool mouseMoved;
    /// <summary>
    /// Set when mouse down reports a click count of 2 and consumed by the next mouse up.
    /// </summary>
    private bool doubleClicked;
    /// <summary>
    /// Holds the single selected item at mouse down, or null when zero or several items are
    /// selected; a later click on this same item can start label editing.
    /// </summary>
    private ListViewItem selectedItemAtMouseDown;
    /// <summary>
    /// The item currently in label edit, set by BeginEdit and cleared by EndEdit; AcceptEdit and
    /// CancelEdit act on it.
    /// </summary>
    private ListViewItem editedItem;
    private CheckedListViewItemCollection checkedItems;
    private CheckedIndexCollection checkedIndices;
    private View view;
    private ImageList imageList;
    private ColumnHeaderStyle headerStyle;

    protected internal CustomControls.ListView control { get; }

    internal GridView GridView { get; }

    public ListViewItemCollection Items { get; }

    public ListViewGroupCollection Groups { get; }

    public ColumnHeaderCollection Columns { get; }

    public SelectedListViewItemCollection SelectedItems { get; }

    public SelectedIndexCollection SelectedIndices { get; }

    public CheckedListViewItemCollection CheckedItems
    {
      get
      {
        // Built on first access and reused after that.
        if (checkedItems == null)
          BuildCheckedItems();
        return checkedItems;
      }
    }

    public CheckedIndexCollection CheckedIndices
    {
      get
      {
        if (checkedIndices == null)
          BuildCheckedIndices();
        return checkedIndices;
      }
    }

    public View View
    {
      get { return view; }
      set
      {
        view = value;
        // Only Details attaches the GridView with its columns; every other view clears the inner
        // control's View.
        if (view == View.Details)
          control.View = GridView;
        else
          control.View = null;
      }
    }

    public ImageList LargeImageList
    {
      get
      {
        return imageList;
      }
      set
      {
        // Small and large image lists share this one field, so setting either one replaces both.
        // Each item then drops its cached image so it is reloaded from the new list.
        imageList = value;
        ResetImageList();
      }
    }

    public ImageList SmallImageList
    {
      get
      {
        return LargeImageList;
      }
      set
      {
        LargeImageList = value;
      }
    }

    public bool HideSelection { get; set; }

    public bool LabelEdit { get; set; }

    public bool UseCompatibleStateImageBehavior { get; set; }

    public bool ShowGroups { get; set; }

    public bool CheckBoxes { get; set; }

    public bool FullRowSelect { get; set; }

    public ItemActivation Activation { get; set; }

    public ListViewAlignment Alignment { get; set; }

    public ColumnHeaderStyle HeaderStyle
    {
      get
      {
        return headerStyle;
      }
      set
      {
        headerStyle = value;

        // Only None applies a style, taken from the inner control's HiddenHeader resource; other
        // values leave the current header style in place.
        if (value == ColumnHeaderStyle.None)
          GridView.ColumnHeaderContainerStyle = (Style)control.Resources["HiddenHeader"];
      }
    }

    public bool MultiSelect
    {
      get
      {
        // Reads back true only for Extended selection, which is the mode the setter uses for true.
        return control.SelectionMode == System.Windows.Controls.SelectionMode.Extended;
      }
      set
      {
        control.SelectionMode = value ? System.Windows.Controls.SelectionMode.Extended : System.Windows.Controls.SelectionMode.Single;
      }
    }

    public event MouseEventHandler MouseClick;

    public event MouseEventHandler MouseDoubleClick;

    public new event EventHandler DoubleClick;

    public event LabelEditEventHandler AfterLabelEdit;

    public event LabelEditEventHandler BeforeLabelEdit;

    public event EventHandler SelectedIndexChanged;

    public event ItemDragEventHandler ItemDrag;

    public event ItemCheckedEventHandler ItemChecked;

    public event ColumnClickEventHandler ColumnClick;

    /// <summary>
    /// Finds the item under a point in control coordinates by reading the DataContext of the hit
    /// element. With FullRowSelect any element in a row counts; otherwise only the cell template's
    /// text block or image match. textOnly narrows the match to the text block. Returns null when
    /// nothing matches, for example on empty space.
    /// </summary>
    private ListViewItem ItemHitTest(Point point, bool textOnly = false)
    {
      var hit = control.InputHitTest(point);

      if (!textOnly && FullRowSelect && hit != null)
      {
        if (hit is FrameworkElement fe && fe.DataContext is ListViewItem item)
          return item;
      }

      if (hit is TextBlock textBlock && textBlock.Name == "PART_TextBlock")
        return textBlock.DataContext as ListViewItem;

      if (!textOnly && hit is Image image && image.Name == "PART_Image")
        return image.DataContext as ListViewItem;

      return null;
    }

    private void ResetImageList()
    {
      foreach (var item in Items)
        item.ResetImageSource();
    }

    private void BuildCheckedItems()
    {
      checkedItems = new CheckedListViewItemCollection();
    }

    private void BuildCheckedIndices()
    {
      checkedIndices = new CheckedIndexCollection();
    }

    /// <summary>
    /// Column headers raise ButtonBase.Click, which bubbles up to this handler. The header's column
    /// is looked up in the GridView so the event carries its position; any other button source, or
    /// a column not found in the GridView, is ignored.
    /// </summary>
    private void ListView_OnColumnClick(object sender, RoutedEventArgs e)
    {
      var originalSource = e.OriginalSource as GridViewColumnHeader;
      if (originalSource != null)
      {
        var colIndex = GridView.Columns.IndexOf(originalSource.Column);
        if (colIndex != -1)
          OnColumnClick(new ColumnClickEventArgs(colIndex));
      }
    }

    protected virtual void OnDoubleClick(EventArgs e)
    {
      DoubleClick?.Invoke(this, e);
    }

    protected virtual void OnMouseDoubleClick(MouseEventArgs e)
    {
      MouseDoubleClick?.Invoke(this, e);
    }

    protected virtual void OnMouseClick(MouseEventArgs e)
    {
      MouseClick?.Invoke(this, e);
    }

    protected virtual void OnAfterLabelEdit(LabelEditEventArgs e)
    {
      AfterLabelEdit?.Invoke(this, e);
    }

    protected virtual void OnBeforeLabelEdit(LabelEditEventArgs e)
    {
      BeforeLabelEdit?.Invoke(this, e);
    }

    protected virtual void OnSelectionChanged(EventArgs e)
    {
      // Selection changes are reported only through SelectedIndexChanged.
      OnSelectedIndexChanged(e);
    }

    protected virtual void OnSelectedIndexChanged(EventArgs e)
    {
      SelectedIndexChanged?.Invoke(this, e);
    }

    protected virtual void OnItemDrag(ItemDragEventArgs e)
    {
      ItemDrag?.Invoke(this, e);
    }

    protected virtual void OnItemChecked(ItemCheckedEventArgs e)
    {
      ItemChecked?.Invoke(this, e);
    }

    protected virtual void OnColumnClick(ColumnClickEventArgs e)
    {
      ColumnClick?.Invoke(this, e);
    }

    /// <summary>
    /// Called from the IsSelected setter when the value changes and from Items.Add for items that
    /// are already selected. It mirrors the item's flag into SelectedItems and raises
    /// SelectedIndexChanged on every call.
    /// </summary>
    internal void DoItemSelect(ListViewItem item)
    {
      if (item.Selected)
        SelectedItems.InternalAdd(item);
      else
        SelectedItems.InternalRemove(item);
      OnSelectionChanged(EventArgs.Empty);
    }

    internal void DoItemRemove(ListViewItem item)
    {
      // The event is raised only when the item was actually in the selection.
      if (SelectedItems.InternalRemove(item))
        OnSelectionChanged(EventArgs.Empty);
    }

    internal void DoItemsClear()
    {
      SelectedItems.InternalClear();
    }

    internal void DoOnAfterLabelEdit(LabelEditEventArgs e)
    {
      OnAfterLabelEdit(e);
    }

    internal void DoOnBeforeLabelEdit(LabelEditEventArgs e)
    {
      OnBeforeLabelEdit(e);
    }

    internal void SetEditedItem(ListViewItem item)
    {
      editedItem = item;
    }

    internal void AcceptEdit()
    {
      // Keeps the edited text unless an AfterLabelEdit handler cancels; does nothing when no edit
      // is in progress.
      editedItem?.EndEdit(false);
    }

    internal void CancelEdit()
    {
      // Restores the text saved when editing began; does nothing when no edit is in progress.
      editedItem?.EndEdit(true);
    }

    public void BeginUpdate()
    {
    }

    public void EndUpdate()
    {
    }

    public ListViewItem GetItemAt(int x, int y)
    {
      // Divides both coordinates by DpiScale before hit testing, so at a scale of 2 the pixel
      // point (200, 100) tests at (100, 50).
      return ItemHitTest(new Point(x / DpiScale, y / DpiScale));
    }

    public ListViewItem GetItemAt(System.Drawing.Point point)
    {
      return GetItemAt(point.X, point.Y);
    }

    public ListView()
    {
      control = new CustomControls.ListView();
      SetControl(control);

      // Each collection receives this owner. GridView can be created after Columns because
      // ColumnHeaderCollection reads it only when a column is added.
      Items = new ListViewItemCollection(this);
      Groups = new ListViewGroupCollection(this);
      SelectedItems = new SelectedListViewItemCollection(this);
      SelectedIndices = new SelectedIndexCollection(this);
      Columns = new ColumnHeaderCollection(this);
      GridView = new GridView();

      control.AcceptEdit += (object sender, EventArgs e) => AcceptEdit();
      control.CancelEdit += (object sender, EventArgs e) => CancelEdit();
      // Records the state that the mouse-up handler uses to choose between a click, a double click
      // and an edit.
      control.PreviewMouseDown += (object sender, System.Windows.Input.MouseButtonEventArgs e) =>
      {
        mouseMoved = false;
        selectedItemAtMouseDown = SelectedItems.Count == 1 ? SelectedItems[0] : null;
        // The second press of a double click only sets the flag; the events fire on release.
        if (e.ClickCount == 2)
          doubleClicked = true;
      };
      control.MouseMove += (object sender, System.Windows.Input.MouseEventArgs e) =>
      {
        // Any movement with the left button held counts as a drag. ItemDrag fires on every such
        // move over an item, not once per gesture.
        if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
        {
          var item = ItemHitTest(e.GetPosition(control));
          if (item != null)
            OnItemDrag(new ItemDragEventArgs(MouseButtons.Left, item));
          mouseMoved = true;
        }
      };

      control.PreviewMouseUp += (object sender, System.Windows.Input.MouseButtonEventArgs e) =>
      {
        var mea = Helper.GetMouseEventArgs(control, e);
        var point = e.GetPosition(control);
        var item = ItemHitTest(point);

        // A double click raises DoubleClick and MouseDoubleClick only over an item, and the flag
        // is cleared either way.
        if (doubleClicked)
        {
          doubleClicked = false;
          if (item != null)
          {
            OnDoubleClick(e);
            OnMouseDoubleClick(mea);
          }
        }
        else if (!mouseMoved && item != null)
        {
          OnMouseClick(mea);

          if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
          {
            // Editing starts only on a left click on the item that was already the sole selection
            // at press, with LabelEdit on, and only when the text itself is hit. So the first
            // click selects an item and a later click edits it.
            if (selectedItemAtMouseDown == item && LabelEdit)
            {
              if (ItemHitTest(point, true) == item)
                item.BeginEdit();
            }
          }
        }
      };

      // Column header clicks arrive here as bubbled button clicks.
      control.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(ListView_OnColumnClick));

      control.FocusVisualStyle = null;
      // Binding the BindingList directly lets add, remove and reset notifications reach the
      // display.
      control.ItemsSource = Items;
    }
  }

  /// <summary>
  /// Wraps one GridViewColumn. Text is the column header and Width is kept in the inner control's
  /// units.
  /// </summary>
  public class ColumnHeader
  {
    private ListView owner;
    /// <summary>
    /// A shared template for the first column that shows the item's image and Text side by side;
    /// the PART_ names are what ItemHitTest looks for.
    /// </summary>
    private static DataTemplate cellTemplate = (DataTemplate)System.Windows.Markup.XamlReader.Parse(
        "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>" +
            "<StackPanel Orientation=\"Horizontal\" Margin=\"2,1,2,1\">" +
            "<Image x:Name=\"PART_Image\" Source=\"{Binding ImageSource}\" Width=\"{Binding ImageSourceWidth}\" Height=\"{Binding ImageSourceHeight}\" Margin=\"0,0,4,0\"/>" +
            "<TextBlock x:Name=\"PART_TextBlock\" Text=\"{Binding SubItems[0].Text}\" VerticalAlignment=\"Center\"/>" +
            "</StackPanel></DataTemplate>");

    internal GridViewColumn column { get; } = new GridViewColumn();

    public string Text
    {
      get
      {
        return column.Header?.ToString();
      }
      set
      {
        column.Header = value;
      }
    }

    public int Width
    {
      get
      {
        // Converts between the caller's pixels and the inner control's units using the owner's
        // DpiScale, or 1 before the column is added. At a scale of 2, setting 200 stores 100, and
        // reading it back returns 200.
        return (int)(column.Width * (owner != null ? owner.DpiScale : 1));
      }
      set
      {
        column.Width = value / (owner != null ? owner.DpiScale : 1);
      }
    }

    internal void SetOwner(ListView owner)
    {
      this.owner = owner;
    }

    internal void SetBinding(int columnIndex)
    {
      // Column 0 uses the template so it can show the image; every other column binds straight to
      // the text of the matching sub-item.
      if (columnIndex == 0)
        column.CellTemplate = cellTemplate;
      else
        column.DisplayMemberBinding = new Binding($"SubItems[{columnIndex}].Text");
    }
  }

  public class ListViewGroup
  {
    public string Name { get; set; }

    public string Header { get; set; }

    public override string ToString()
    {
      return Header;
    }
  }

  /// <summary>
  /// Groups live in a dictionary keyed by name. Grouping of the items view is done by a single
  /// description on each item's Group property, which is added with the first group and removed
  /// once the dictionary is empty.
  /// </summary>
  public class ListViewGroupCollection : CollectionBase, IEnumerable
  {
    private ListView owner { get; }

    private Dictionary<string, ListViewGroup> groups { get; }

    public ListViewGroup this[string key]
    {
      get
      {
        return groups[key];
      }
    }

    private Data.CollectionView CollectionView
    {
      get
      {
        // The default view of Items, which is what the inner control shows because Items is its
        // ItemsSource.
        return (Data.CollectionView)CollectionViewSource.GetDefaultView(owner.Items);
      }
    }

    public int Count
    {
      get { return groups.Count; }
    }

    private void AddGroupView()
    {
      var view = CollectionView;
      // The guard keeps repeated Add calls at a single group description.
      if(view.GroupDescriptions.Count == 0)
        view.GroupDescriptions.Add(new Data.PropertyGroupDescription("Group"));
    }

    private void ClearGroupView()
    {
      if (groups.Count == 0)
      {
        CollectionView.GroupDescriptions.Clear();
      }
    }

    public new IEnumerator GetEnumerator()
    {
      return groups.Values.GetEnumerator();
    }

    public void Add(string key, string header)
    {
      AddGroupView();
      // Adding with an existing key replaces that group.
      groups[key] = new ListViewGroup() { Header = header };
    }

    public new void RemoveAt(int index)
    {
    }

    public void Remove(string key)
    {
      // Removing a key that is not present changes nothing; grouping is turned off only when no
      // groups remain.
      groups.Remove(key);
      ClearGroupView();
    }

    public new void Clear()
    {
      groups.Clear();
      ClearGroupView();
    }

    internal ListViewGroupCollection(ListView owner)
    {
      this.owner = owner;
      groups = new Dictionary<string, ListViewGroup>();
    }
  }

  /// <summary>
  /// Raises property changes that the column bindings read. Text is stored in SubItems[0], so the
  /// sub-item collection always starts with one empty entry.
  /// </summary>
  public class ListViewItem : INotifyPropertyChangedImpl
  {
    public class ListViewSubItem : INotifyPropertyChangedImpl
    {
      private string text;

      public string Text
      {
        get
        {
          return text;
        }
        set
        {
          this.RaiseAndSetIfChanged(ref text, value);
        }
      }

      public object Tag { get; set; }
    }

    public class ListViewSubItemCollection : CollectionBase
    {
      private ListViewItem listViewItem;

      public ListViewSubItem this[int index]
      {
        get
        {
          // An index out of range gives null instead of an exception, for example when reading a
          // column past the last sub-item.
          if (index < InnerList.Count && index >= 0)
            return InnerList[index] as ListViewSubItem;
          return null;
        }
      }

      public void Add(ListViewSubItem item)
      {
        InnerList.Add(item);
        // Raising SubItems makes bindings on SubItems[n].Text read again, so columns fill in as
        // sub-items are added.
        listViewItem.RaisePropertyChanged("SubItems");
      }

      public void Add(string text)
      {
        Add(new ListViewSubItem() { Text = text });
      }

      public void AddRange(string[] items)
      {
        foreach (var item in items)
          Add(item);
      }

      /// <summary>
      /// Leaves one empty sub-item so that index 0, which backs Text, stays valid. A fresh item
      /// that then gets AddRange with two strings has three sub-items.
      /// </summary>
      public new void Clear()
      {
        base.Clear();
        Add("");
      }

      internal ListViewSubItemCollection(ListViewItem listViewItem)
      {
        this.listViewItem = listViewItem;
        // Clear seeds the required first sub-item.
        Clear();
      }
    }

    private ListView owner;
    private string savedText;
    private ImageSource imageSource;
    private ListViewGroup group;
    private bool isEditing;
    private bool isSelected;

    public string Text
    {
      get
      {
        return SubItems[0].Text;
      }
      set
      {
        if (SubItems[0].Text != value)
        {
          SubItems[0].Text = value;
          // The sub-item notifies its own Text change, and the item raises Text as well for
          // bindings made on the item.
          RaisePropertyChanged("Text");
        }
      }
    }

    private int imageIndex = -1;

    public int ImageIndex
    {
      get
      {
        return imageIndex;
      }
      set
      {
        imageIndex = value;
        ResetImageSource();
      }
    }

    public ImageSource ImageSource
    {
      get
      {
        // Loaded lazily from the owner's image list and cached until ResetImageSource clears it;
        // reading it needs the item to belong to a ListView.
        if (imageSource == null && owner.SmallImageList != null && imageIndex != -1)
          imageSource = owner.SmallImageList.Images.ImageSources[imageIndex];
        return imageSource;
      }
    }

    public int ImageSourceWidth
    {
      get
      {
        // Falls back to 16 without an image list; otherwise the list's width divided by DpiScale,
        // so 32 at a scale of 2 gives 16.
        if (owner?.SmallImageList == null)
          return 16;
        return (int)(owner.SmallImageList.ImageSize.Width / owner.DpiScale);
      }
    }

    public int ImageSourceHeight
    {
      get
      {
        if (owner?.SmallImageList == null)
          return 16;
        return (int)(owner.SmallImageList.ImageSize.Height / owner.DpiScale);
      }
    }

    public ListViewGroup Group
    {
      get
      {
        return group;
      }
      set
      {
        group = value;
        // Resetting the owner's bindings makes the view rebuild, so grouping picks up the new
        // value.
        owner?.Items.ResetBindings();
      }
    }

    public bool IsEditing
    {
      get
      {
        return isEditing;
      }
      set
      {
        this.RaiseAndSetIfChanged(ref isEditing, value);
      }
    }

    public bool IsSelected
    {
      get
      {
        return isSelected;
      }
      set
      {
        // Only a real change reaches the owner, so setting the same value twice does not touch
        // SelectedItems.
        if (isSelected != value)
        {
          this.RaiseAndSetIfChanged(ref isSelected, value);
          if (owner != null)
            owner.DoItemSelect(this);
        }
      }
    }

    public bool Selected
    {
      get
      {
        return IsSelected;
      }
      set
      {
        IsSelected = value;
      }
    }

    public ListViewSubItemCollection SubItems { get; }

    public int Index
    {
      get
      {
        // Searched on every read and needs an owner.
        return owner.Items.IndexOf(this);
      }
    }

    public object Tag { get; set; }

    internal void SetOwner(ListView owner)
    {
      this.owner = owner;
    }

    internal void ResetImageSource()
    {
      imageSource = null;
      // The size properties are raised too, because a new image list can change them.
      RaisePropertyChanged("ImageSource");
      RaisePropertyChanged("ImageSourceWidth");
      RaisePropertyChanged("ImageSourceHeight");
    }

    public void BeginEdit()
    {
      // Any edit already in progress is cancelled first. BeforeLabelEdit can then veto the edit;
      // if it does not, the current text is saved so that a cancelled edit can restore it.
      owner.CancelEdit();
      owner.control.UpdateLayout();

      var e = new LabelEditEventArgs(owner.Items.IndexOf(this));
      owner.DoOnBeforeLabelEdit(e);
      if (!e.CancelEdit)
      {
        savedText = Text;
        IsEditing = true;
        owner.SetEditedItem(this);
      }
    }

    internal void EndEdit(bool cancel)
    {
      // A cancelled edit reports a null label. If an AfterLabelEdit handler sets CancelEdit, even
      // an accepted edit is rolled back to the saved text.
      var e = new LabelEditEventArgs(owner.Items.IndexOf(this), cancel ? null : Text);
      owner.DoOnAfterLabelEdit(e);

      if (e.CancelEdit)
        cancel = true;
      IsEditing = false;

      if (cancel)
        Text = savedText;
      owner.SetEditedItem(null);
    }

    public void Remove()
    {
      owner.Items.Remove(this);
    }

    public ListViewItem()
    {
      SubItems = new ListViewSubItemCollection(this);
    }

    public ListViewItem(string text) : this()
    {
      Text = text;
    }

    public ListViewItem(string text, int imageIndex) : this()
    {
      Text = text;
      ImageIndex = imageIndex;
    }
  }
}
