using System.ComponentModel;

namespace System.Windows.Forms
{
  /// <summary>
  /// Represents the collection of tree nodes.
  /// </summary>
  public class TreeNodeCollection : BindingList<TreeNode>
  {
    #region Fields
    /// <summary>
    /// Null for the root collection, so nodes added there get no parent node.
    /// </summary>
    TreeNode Parent { get; }
    TreeView owner;
    #endregion

    #region Internal methods

    /// <summary>
    /// Sets the owner on nodes already present; nodes added later receive it in Add.
    /// </summary>
    internal void SetOwner(TreeView owner)
    {
      this.owner = owner;
      foreach (TreeNode node in this)
        node.SetOwner(owner);
    }
    #endregion

    #region Public methods

    /// <summary>
    /// Adds a node to the collection of tree nodes
    /// </summary>
    /// <param name="node">The node to add.</param>
    /// <returns>The added node.</returns>
    public TreeNode Add(TreeNode node)
    {
      // Nodes must be added through this Add to get owner and parent; the base list's own insert
      // methods leave them unset.
      base.Add(node);
      node.SetOwner(owner);
      node.SetParent(Parent);

     return node;
    }

    /// <summary>
    ///  Adds a new tree node with the specified label text to the end of the current tree node collection.
    /// </summary>
    /// <param name="text">The label text of the new node.</param>
    /// <returns>The added node.</returns>
    public TreeNode Add(string text)
    {
      var node = new TreeNode() { Text = text };
      return Add(node);
    }
    
    /// <summary>
    /// Copies an array of tree node objects to the current tree node collection, beginning at the specified
    /// index location in the tree node collection
    /// </summary>
    /// <param name="nodes">The nodes to add.</param>
    public void AddRange(TreeNode[] nodes)
    {
      // Nodes are added one by one in array order, each raising its own list-change notification
      // unless updates are suspended.
      foreach (TreeNode node in nodes)
        Add(node);
    }

    #endregion

    internal TreeNodeCollection(TreeNode parent)
    {
      Parent = parent;
    }
  }
}
