using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;
using vm = System.Windows;

namespace System.Windows.Forms
{
  /// <summary>
  /// Represents a Windows tree view control.
  /// </summary>
  /// <remarks>
  /// <para/>Careful! This control fully implements standard API but some properties are missing due to WPF limitations.
  /// </remarks>
  [DefaultProperty("Nodes")]
  public class TreeView : System.Windows.Forms.Control
  {
    #region Fields

    /// <summary>
    /// Set once the pointer travels more than 5 units with the left button down, or once a click
    /// has been handled; it suppresses a second click on the same press.
    /// </summary>
    bool mouseMoved;
    Point mouseDownPoint;
    /// <summary>
    /// Label editing starts only when the clicked node was already selected at mouse down, so the
    /// first click selects and a second, slower click edits.
    /// </summary>
    TreeNode selectedNodeAtMouseDown;
    TreeNode nodeAtMouseDown;
    TreeNode editedNode;
    Timer labelEditTimer;
    bool nodeDoubleClicked;
    ImageList imageList;
    TreeNode selectedNode;

    #endregion

    #region Properties

    /// <summary>
    /// Gets the underlying control.
    /// </summary>
    protected new CustomControls.TreeView control { get; }

    /// <summary>
    /// Gets the collection of tree nodes that are assigned to the tree view control.
    /// </summary>
    public TreeNodeCollection Nodes { get; }

    /// <summary>
    /// Gets or sets a value indicating whether a check box is displayed next to the tree node.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! If false the current node is not highlighted anymore.
    /// </remarks>
    public bool CheckBoxes
    {
      // The underlying control exposes check boxes as a Visibility, so true maps to Visible and
      // false to Collapsed; Hidden would still read as false.
      get { return control.CheckBoxes == vm::Visibility.Visible; }
      set { control.CheckBoxes = value ? vm::Visibility.Visible: vm::Visibility.Collapsed; }
    }

    /// <summary>
    /// Gets or sets the imagelist associated to the control.
    /// </summary>
    public ImageList ImageList
    {
      get { return imageList; }
      set
      {
        imageList = value;
        // Image columns are collapsed when no list is set, so nodes take no space for an empty
        // image slot.
        control.Images = value != null ? vm::Visibility.Visible : vm::Visibility.Collapsed;
        // Nodes cache their image sources, so every root node is told to rebuild them from the new
        // list, including when it is null.
        ResetImageList();
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the label text of the tree node is editable.
    /// </summary>
    public bool LabelEdit { get; set; }

    /// <summary>
    /// Gets or sets the tree node that is currently selected in the tree view control.
    /// </summary>
    public TreeNode SelectedNode
    {
      get { return selectedNode; }
      set
      {
        // Assigning the current node again does nothing, so no container is re-selected or
        // scrolled.
        if (value != selectedNode)
        {
          // The new node is marked selected before the field changes; when clearing, only the
          // previously selected node is unmarked.
          if (value != null)
            value.IsSelected = true;
          else if (SelectedNode != null)
            SelectedNode.IsSelected = false;
          selectedNode = value;
          // WPF's TreeView controls its child items directly
          // Therefore automatic binding of `TreeNode.IsSelected` property is not overridable
          // It must be done explicitly
          SelectItemHelper.Select(control, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the selected node in the tree view remains highlighted even when the tree view has lost the focus.
    /// </summary>
    public bool HideSelection
    {
      get { return control.HideSelection; }
      set { control.HideSelection = value; }
    }

    /// <summary>
    /// Gets or sets the delimiter string that the tree node path uses.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>    
    public string PathSeparator { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the tree view is in the sorted order.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>    
    public bool Sorted { get; set; }

    /// <summary>
    /// Gets or sets the image index value of images displayed on the tree nodes when the node is not selected.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public int ImageIndex { get; set; }


    /// <summary>
    /// Gets or sets the image index value of images displayed on the tree nodes when the node is selected.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public int SelectedImageIndex { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether lines are drawn between tree nodes in the tree view control.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public bool ShowRootLines { get; set; }


    /// <summary>
    /// Gets or sets a value indicating whether plus-sign (+) and minus-sign (-) buttons are displayed next to tree nodes that contain child tree nodes.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public bool ShowPlusMinus { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether lines are drawn between tree nodes in the tree view control.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public bool ShowLines { get; set; }


    /// <summary>
    /// Gets or sets the distance to indent each child tree node level.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public int Indent { get; set; }


    /// <summary>
    /// Gets or sets a value indicating whether the control's elements are aligned to support locales using right-to-left fonts.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public bool RightToLeftLayout { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the treeview control displays tree nodes that look like hyperlinks.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public bool HotTracking { get; set; }

    /// <summary>
    /// Gets or sets the height of each tree node in the tree view control.
    /// </summary>
    /// <remarks>
    /// <para/>Careful! Not yet implemented.
    /// </remarks>
    public int ItemHeight { get; set; }

    #endregion

    #region Events

    /// <summary>
    /// Occurs after the tree view node has been checked.
    /// </summary>
    public event TreeViewEventHandler AfterCheck;

    /// <summary>
    /// Occurs after the tree node is collapsed.
    /// </summary>
    public event TreeViewEventHandler AfterCollapse;

    /// <summary>
    /// Occurs after the tree node is expanded.
    /// </summary>
    public event TreeViewEventHandler AfterExpand;

    /// <summary>
    /// Occurs after the tree view node has been selected.
    /// </summary>
    public event TreeViewEventHandler AfterSelect;

    /// <summary>
    /// Occurs before the tree view node is checked.
    /// </summary>
    public event TreeViewCancelEventHandler BeforeCheck;

    /// <summary>
    /// Occurs before the tree node is collapsed.
    /// </summary>
    public event TreeViewCancelEventHandler BeforeCollapse;

    /// <summary>
    /// Occurs before the tree node is expanded.
    /// </summary>
    public event TreeViewCancelEventHandler BeforeExpand;

    /// <summary>
    /// Occurs before the tree view node is selected.
    /// </summary>
    public event TreeViewCancelEventHandler BeforeSelect;

    /// <summary>
    /// Occurs when the user begins dragging a tree node.
    /// </summary>
    public event ItemDragEventHandler ItemDrag;

    /// <summary>
    /// Occurs when the user clicks the mouse over a tree node.
    /// </summary>
    public event TreeNodeMouseClickEventHandler NodeMouseClick;

    /// <summary>
    /// Occurs when the user double-clicks the mouse over a tree node.
    /// </summary>
    public event TreeNodeMouseClickEventHandler NodeMouseDoubleClick;

    /// <summary>
    /// Occurs after the label text of a tree node is edited.
    /// </summary>
    /// <remarks>
    /// <para/>This event is not raised if user edits a node using SelectedNode.BeginEdit().
    /// </remarks>
    public event NodeLabelEditEventHandler AfterLabelEdit;

    /// <summary>
    /// Occurs before the label text of a tree node is edited.
    /// </summary>
    /// <remarks>
    /// <para/>This event is raised if user edits a node using SelectedNode.BeginEdit().
    /// </remarks>
    public event NodeLabelEditEventHandler BeforeLabelEdit;

    /// <summary>
    /// Occurs when the mouse pointer is over the control and a mouse button is released.
    /// </summary>
    public event MouseEventHandler MouseUp;

    /// <summary>
    /// Occurs when a key is pressed while the control has focus.
    /// </summary>
    public event KeyEventHandler KeyDown;

    #endregion

    #region Private Methods

    /// <summary>
    /// Translates WPF mouse and key input into the classic click, double-click, drag and label-edit
    /// events.
    /// </summary>
    void WireEvents()
    {
      control.AcceptEdit += (sender, e) =>
      {
        // user finished editing in a custom editor control
        editedNode?.EndEdit(false);
      };
      control.CancelEdit += (sender, e) =>
      {
        // user canceled editing in a custom editor control
        editedNode?.EndEdit(true);
      };

      // Handling the press over a node stops WPF's own selection, so selection happens on mouse up
      // after click events have been raised.
      control.PreviewMouseDown += (sender, e) =>
      {
        mouseMoved = false;
        selectedNodeAtMouseDown = SelectedNode;
        mouseDownPoint = e.GetPosition(control);
        nodeAtMouseDown = NodeHitTest(mouseDownPoint);
        if (nodeAtMouseDown != null)
        {
          e.Handled = true;
          // A double click is only remembered here and raised on mouse up, where it replaces the
          // single-click event for that release.
          if (e.ClickCount == 2 && e.LeftButton == MouseButtonState.Pressed)
            nodeDoubleClicked = true;
        }
      };

      control.MouseMove += (sender, e) =>
      {
        if (e.LeftButton == MouseButtonState.Pressed)
        {
          var point = e.GetPosition(control);
          // Drag starts after moving more than 5 units from the press point; for example moving 3
          // across and 4 down is exactly 5 and does not start a drag.
          if (!mouseMoved && Math.Sqrt(Math.Pow(mouseDownPoint.X - point.X, 2) +
            Math.Pow(mouseDownPoint.Y - point.Y, 2)) > 5)
          {
            // Moving off a node still marks the press as moved, so the following release raises no
            // click.
            if (nodeAtMouseDown != null)
            {
              control.Focus();
              OnItemDrag(new ItemDragEventArgs(System.Windows.Forms.MouseButtons.Left, nodeAtMouseDown));
            }
            mouseMoved = true;
          }
        }
      };


      control.MouseUp += (sender, e) =>
      {
        if (!mouseMoved)
        {
          var point = e.GetPosition(control);
          var node = NodeHitTest(point);
          if (node != null)
          {
            control.Focus();
            // Marking the press as used keeps a later release in the same gesture from raising a
            // second click.
            mouseMoved = true;
            if (nodeDoubleClicked)
            {
              StopLabelEditTimer();
              // The double-click event reports the node and point from mouse down, while a single
              // click reports the node and point under the release.
              OnNodeMouseDoubleClick(new TreeNodeMouseClickEventArgs(
                nodeAtMouseDown, System.Windows.Forms.MouseButtons.Left, 0,
                (int)(mouseDownPoint.X*this.DpiScale), (int)(mouseDownPoint.Y * this.DpiScale)));
            }
            else
              OnNodeMouseClick(new TreeNodeMouseClickEventArgs(
                node, e.ChangedButton.GetMouseButton(), 0,
                (int)(point.X * this.DpiScale), (int)(point.Y * this.DpiScale)));
            OnMouseUp(Helper.GetMouseEventArgs(control, e));

            if (e.ChangedButton == MouseButton.Left)
            {
              node.IsSelected = true;
              // Editing begins only for a left click on the text of a node already selected before
              // this press, and not as part of a double click.
              if (LabelEdit && !nodeDoubleClicked && selectedNodeAtMouseDown == node && NodeHitTest(point, true) != null)
                StartLabelEditTimer();
            }

            nodeDoubleClicked = false;
          }
        }
      };

      // Keys are not forwarded while a label is being edited, so the editor receives them
      // unchanged.
      control.PreviewKeyDown += (sender, e) =>
      {
        if (editedNode == null)
        {
          var args = e.GetKeyEventArgs();
          OnKeyDown(args);
          if (args.Handled)
            e.Handled = true;
        }
      };

    }

    /// <summary>
    /// Returns the node whose text block, or with textOnly false its image, lies under a point in
    /// device-independent units; anything else gives null.
    /// </summary>
    TreeNode NodeHitTest(Point point, bool textOnly = false)
    {
      var element = control.InputHitTest(point);
      if (element is TextBlock textBlock && textBlock.Name == "PART_TextBlock")
      {
        var node = textBlock.DataContext as TreeNode;
        if (node != null)
        {
          // The node's bounds are refreshed from the hit text block, scaled to pixels; for example
          // 40 units at DpiScale 1.5 become 60 pixels.
          var rect = textBlock.BoundsRelativeTo(control);
          node.SetBounds(new System.Drawing.Rectangle((int)(rect.Left * this.DpiScale), (int)(rect.Top * this.DpiScale), 
            (int)(rect.Width * this.DpiScale), (int)(rect.Height * this.DpiScale)));
        }
        return node;
      }
      if (!textOnly)
      {
        if (element is Image image && image.Name == "PART_Image")
          return image.DataContext as TreeNode;
      }
      return null;
    }

    void ResetImageList()
    {
      foreach (TreeNode node in Nodes)
        node.ResetImageSourceAll();
    }

    #endregion

    #region Private Methods - Functions

    /// <summary>
    /// Delays the edit by the system double-click time so a second click can cancel it as a double
    /// click.
    /// </summary>
    void StartLabelEditTimer()
    {
      if (labelEditTimer == null)
      {
        labelEditTimer = new Timer();
        labelEditTimer.Tick += (s, e) =>
        {
          labelEditTimer.Stop();
          // The edit goes to the node selected at mouse down, which is the clicked node because
          // the timer only starts when they match.
          selectedNodeAtMouseDown?.BeginEdit();
        };
      }
      labelEditTimer.Interval = SystemInformation.DoubleClickTime;
      labelEditTimer.Start();
    }

    void StopLabelEditTimer()
    {
      if (labelEditTimer != null)
      {
        // The timer is dropped after stopping, so the next start creates a new one with a fresh
        // handler.
        labelEditTimer.Stop();
        labelEditTimer = null;
      }
    }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Raises the MouseUp event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnMouseUp(MouseEventArgs e)
    {
      MouseUp?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the KeyDown event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnKeyDown(KeyEventArgs e)
    {
      KeyDown?.Invoke(this, e);
    }

    /// <summary>
    /// Fires the AfterCheck event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnAfterCheck(TreeViewEventArgs e)
    {
      AfterCheck?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the AfterCollapse event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnAfterCollapse(TreeViewEventArgs e)
    {
      AfterCollapse?.Invoke(this, e);
    }

    /// <summary>
    /// Fires the AfterExpand event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnAfterExpand(TreeViewEventArgs e)
    {
      AfterExpand?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the AfterSelect event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnAfterSelect(TreeViewEventArgs e)
    {
      AfterSelect?.Invoke(this, e);
    }

    /// <summary>
    /// Fires the BeforeCheck event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnBeforeCheck(TreeViewCancelEventArgs e)
    {
      BeforeCheck?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the BeforeCollapse event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnBeforeCollapse(TreeViewCancelEventArgs e)
    {
      BeforeCollapse?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the BeforeExpand event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnBeforeExpand(TreeViewCancelEventArgs e)
    {
      BeforeExpand?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the BeforeSelect event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnBeforeSelect(TreeViewCancelEventArgs e)
    {
      BeforeSelect?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the ItemDrag event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnItemDrag(ItemDragEventArgs e)
    {
      ItemDrag?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the NodeMouseDoubleClick event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnNodeMouseDoubleClick(TreeNodeMouseClickEventArgs e)
    {
      NodeMouseDoubleClick?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the NodeMouseClick event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnNodeMouseClick(TreeNodeMouseClickEventArgs e)
    {
      NodeMouseClick?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the AfterLabelEdit event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnAfterLabelEdit(NodeLabelEditEventArgs e)
    {
      AfterLabelEdit?.Invoke(this, e);
    }

    /// <summary>
    /// Raises the BeforeLabelEdit event.
    /// </summary>
    /// <param name="e">The event data.</param>
    protected virtual void OnBeforeLabelEdit(NodeLabelEditEventArgs e)
    {
      BeforeLabelEdit?.Invoke(this, e);
    }


    #endregion

    #region Internal Methods

    /// <summary>
    /// Raises BeforeSelect; when cancelled the stored selection stays unchanged and false is
    /// returned.
    /// </summary>
    internal bool DoNodeSelect(TreeNode node)
    {
      // "Before" event
      var args = new TreeViewCancelEventArgs(node, false, TreeViewAction.Unknown);
      OnBeforeSelect(args);
      if (args.Cancel)
        return false;
      else
      {
        // Only the field is set here, not the SelectedNode setter, so no second selection pass
        // runs over the containers.
        selectedNode = node;

        // "After" event
        var args2 = new TreeViewEventArgs(node);
        OnAfterSelect(args2);
        return true;
      }
    }

    internal void DoAfterCheck(TreeViewEventArgs e)
    {
      OnAfterCheck(e);
    }

    internal void DoAfterCollapse(TreeViewEventArgs e)
    {
      OnAfterCollapse(e);
    }

    internal void DoAfterExpand(TreeViewEventArgs e)
    {
      OnAfterExpand(e);
    }

    internal void DoBeforeCheck(TreeViewCancelEventArgs e)
    {
      OnBeforeCheck(e);
    }

    internal void DoBeforeExpand(TreeViewCancelEventArgs e)
    {
      OnBeforeExpand(e);
    }

    internal void DoBeforeCollapse(TreeViewCancelEventArgs e)
    {
      OnBeforeCollapse(e);
    }

    internal void DoOnAfterLabelEdit(NodeLabelEditEventArgs e)
    {
      OnAfterLabelEdit(e);
    }

    internal void DoOnBeforeLabelEdit(NodeLabelEditEventArgs e)
    {
      OnBeforeLabelEdit(e);
    }

    internal void SetEditedNode(TreeNode node)
    {
      editedNode = node;
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Expands all the tree nodes.
    /// </summary>
    public void ExpandAll()
    {
      foreach (TreeNode node in Nodes)
        node.ExpandAll();
    }



    /// <summary>
    /// Collapses all the tree nodes.
    /// </summary>
    public void CollapseAll()
    {
      foreach (TreeNode node in Nodes)
        node.CollapseAll();
    }

    /// <summary>
    /// Retrieves the node at the specified location.
    /// </summary>
    /// <param name="point">The location to test.</param>
    /// <returns>The node at the location, or null.</returns>
    public TreeNode GetNodeAt(System.Drawing.Point point)
    {
      return GetNodeAt(point.X, point.Y);
    }

    /// <summary>
    /// Retrieves the node at the specified coordinates.
    /// </summary>
    /// <param name="x">The X coordinate.</param>
    /// <param name="y">The Y coordinate.</param>
    /// <returns>The node at the coordinates, or null.</returns>
    public TreeNode GetNodeAt(int x, int y)
    {
      // Public coordinates are pixels and are divided by DpiScale to reach layout units; for
      // example 150 at scale 1.5 tests point 100.
      return NodeHitTest(new Point(x/this.DpiScale, y / this.DpiScale));
    }

    /// <summary>
    /// Maintains performance while items are added to the treeview one at a time.
    /// </summary>
    public void BeginUpdate()
    {
      // List-change notifications stay off until EndUpdate, so nodes added meanwhile do not reach
      // the view until the reset.
      Nodes.RaiseListChangedEvents = false;
    }

    /// <summary>
    /// Stops drawing of the tree view after a time-consuming update.
    /// </summary>
    public void EndUpdate()
    {
      Nodes.RaiseListChangedEvents = true;
      // One reset notification makes the view reload every node added while updates were
      // suspended.
      Nodes.ResetBindings();
    }
    #endregion


    /// <summary>
    /// Initializes a new instance of the <see cref="TreeView"/> class.
    /// </summary>
    public TreeView()
    {
      // Root nodes have no parent node, so the root collection is built with null.
      Nodes = new TreeNodeCollection(null);
      Nodes.SetOwner(this);      
      control = new CustomControls.TreeView();
      control.ItemsSource = Nodes;
      // Recycling virtualization means containers exist only for visible items, which is why
      // selection must generate them on demand.
      VirtualizingPanel.SetIsVirtualizing(control, true);
      VirtualizingPanel.SetVirtualizationMode(control, VirtualizationMode.Recycling);
      WireEvents();
      SetControl(control);
      PathSeparator = "\\";
    }

    /// <summary>
    /// Selects a node by expanding each ancestor container in turn, generating containers that
    /// virtualization has not created yet.
    /// </summary>
    static class SelectItemHelper
    {
      public static void Select(CustomControls.TreeView tree, TreeNode newNode)
      {
        // Before the tree is loaded no containers exist, so the request is dropped and only the
        // stored node changes.
        if (!tree.IsLoaded)
          return;
        if (newNode == null)
          return;
        // The path is built root first, so each step looks up its item in the container of the
        // previous one.
        var items = new List<TreeNode>() { newNode };
        var node = newNode.Parent;
        while (node != null)
        {
          items.Insert(0, node);
          node = node.Parent;
        }
        ItemsControl parent = tree;
        foreach (var item in items)
        {
          var container = parent.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
          if (container == null)
          {
            // try to bring into view the index of an item which container is not yet generated
            // look into tree/subtree template and find 'ItemsHost' name; this is the target panel
            var panel = (ItemsPresenter)parent.Template.FindName("ItemsHost", parent);
            if (panel == null)
              return;
            // search the panel for virtualized items and bring that index into view (while generating containers)
            var itemsHost = (VirtualizingPanel)System.Windows.Media.VisualTreeHelper.GetChild(panel, 0);
            var index = parent.Items.IndexOf(item);
            if (index < 0)
              return;
            // Scrolling the index into view forces the virtualizing panel to generate the
            // container before it is read again.
            itemsHost.BringIndexIntoViewPublic(index);
            container = parent.ItemContainerGenerator.ContainerFromIndex(index) as TreeViewItem;
          }

          if (container == null)
            return;

          if (item == newNode)
          {
            container.IsSelected = true;
            container.BringIntoView();
          }
          else
            container.IsExpanded = true;
          // Ancestors are expanded so their children get containers on the next step of the loop.
          parent = container;
        }
      }
    }
  }
}
