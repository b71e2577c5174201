/*
 * Models one node of a tree view as a bindable object: visual properties raise change
 * notifications so WPF bindings stay current, and child nodes live in a TreeNodeCollection.
 * Changes to checked, expanded and selected state first ask the owning TreeView, which can cancel
 * them, and then report back to it. The owner supplies the image list, path separator and root
 * collection, and SetOwner passes it down to the children. Label editing runs as a BeginEdit and
 * EndEdit pair around the owner's label-edit events.
 */
using FastReport.Utils;
using System.Drawing;
using System.Windows.Forms;
using WPFMedia = System.Windows.Media;

namespace System.Windows.Forms
{
    /// <summary>
    /// TreeNode
    /// </summary>
    public class TreeNode : INotifyPropertyChangedImpl
    {
        /// <summary>
        /// Nullable so a node can also be indeterminate; Checked treats only true as checked.
        /// </summary>
        private System.Nullable<bool> isChecked = false;
        /// <summary>
        /// Text as it was when editing began, restored by EndEdit.
        /// </summary>
        private string savedText;
        private string text;
        private int imageIndex;
        private WPFMedia.ImageSource imageSource;
        private bool isExpanded;
        private bool isSelected;
        private bool isEditing;
        private Color backColor;
        private Color foreColor;
        private TreeView owner;
        private Rectangle bounds;

        public TreeNodeCollection Nodes { get; }


        /// <summary>
        /// Gets node's parent
        /// </summary>
        public TreeNode Parent { get; private set; }

        public string Name { get; set; }

        public string Text
        {
            get { return text; }
            set
            {
                RaiseAndSetIfChanged(ref text, value);
            }
        }

        public int ImageIndex
        {
            get
            {
                return imageIndex;
            }
            set
            {
                if (imageIndex != value)
                {
                    imageIndex = value;
                    ResetImageSource();
                }
            }
        }

        /// <summary>
        /// Shares storage with ImageIndex, so a node shows the same image whether or not it is
        /// selected.
        /// </summary>
        public int SelectedImageIndex
        {
            get { return ImageIndex; }
            set { ImageIndex = value; }
        }

        public WPFMedia.ImageSource ImageSource
        {
            get
            {
                // The image is looked up lazily and cached. An index outside the image list leaves
                // it null, and the lookup is tried again on the next read; ResetImageSource clears
                // the cache.
                if (imageSource == null && owner?.ImageList != null)
                {
                    if (imageIndex >= 0 && imageIndex < owner.ImageList.Images.Count)
                    {
                        imageSource = owner.ImageList.Images.ImageSources[imageIndex];
                    }
                }
                return imageSource;
            }
        }

        /// <summary>
        /// Image size in device-independent units: a 32-pixel list at DpiScale 2 gives 16. Without
        /// an image list the size is 16.
        /// </summary>
        public int ImageSourceWidth => owner?.ImageList != null ? (int)(owner.ImageList.ImageSize.Width / owner.DpiScale) : 16;

        public int ImageSourceHeight => owner?.ImageList != null ? (int)(owner.ImageList.ImageSize.Height / owner.DpiScale) : 16;


        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public System.Nullable<bool> IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                // Setting the same value again raises no events.
                if (isChecked != value)
                {
                    TreeViewCancelEventArgs args = new TreeViewCancelEventArgs(this, false, TreeViewAction.Unknown);
                    // Without an owner the change goes ahead with no before or after events.
                    if (owner != null)
                        owner.DoBeforeCheck(args);

                    if (!args.Cancel)
                    {
                        RaiseAndSetIfChanged(ref isChecked, value);
                        TreeViewEventArgs args2 = new TreeViewEventArgs(this);
                        if (owner != null)
                            owner.DoAfterCheck(args2);
                    }
                }
            }
        }

        public bool Checked
        {
            get 
            {
                return IsChecked == true;
            }
            set
            {
                IsChecked = value;
            }
        }


        public bool IsExpanded
        {
            get
            {
                return isExpanded;
            }
            set
            {
                if (isExpanded != value)
                {
                    TreeViewCancelEventArgs args = new TreeViewCancelEventArgs(this, false, TreeViewAction.Unknown);
                    // The current, not yet changed, state picks the event: an expanded node being
                    // set to false raises BeforeCollapse.
                    if (isExpanded)
                        owner?.DoBeforeCollapse(args);
                    else
                        owner?.DoBeforeExpand(args);

                    if (!args.Cancel)
                    {
                        RaiseAndSetIfChanged(ref isExpanded, value);
                        TreeViewEventArgs args2 = new TreeViewEventArgs(this);
                        // Here isExpanded already holds the new value, so the after event matches
                        // the change just made.
                        if (isExpanded)
                            owner?.DoAfterExpand(args2);
                        else
                            owner?.DoAfterCollapse(args2);
                    }
                }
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
                if (isSelected != value)
                {
                    // The owner can refuse selection; its answer replaces the requested value, and
                    // a refused selection leaves the node unselected.
                    if (value && owner != null)
                    {
                        value = owner.DoNodeSelect(this);
                    }
                    if (value)
                    {
                        // A selected node has all of its ancestors expanded so it can be seen.
                        ExpandPath();
                    }
                    RaiseAndSetIfChanged(ref isSelected, value);
                }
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
                RaiseAndSetIfChanged(ref isEditing, value);
            }
        }


        public Color BackColor
        {
            get => backColor;
            set
            {
                if (backColor != value)
                {
                    backColor = value;
                    // Clearing the cached brush makes the next BackColorBrush read build one for
                    // the new color.
                    backColorBrush = null;
                    RaisePropertyChanged(nameof(BackColorBrush));
                }
            }
        }

        public Color ForeColor
        {
            get => foreColor;
            set
            {
                if (foreColor != value)
                {
                    foreColor = value;
                    foreColorBrush = null;
                    RaisePropertyChanged("IsForeColorSet");
                    RaisePropertyChanged(nameof(ForeColorBrush));
                }
            }
        }

        public WPFMedia.SolidColorBrush backColorBrush;
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public WPFMedia.SolidColorBrush BackColorBrush
        {
            get
            {
                if (backColorBrush == null)
                    backColorBrush = new WPFMedia.SolidColorBrush(Helper.GetColor(BackColor));
                return backColorBrush;
            }
        }

        public WPFMedia.SolidColorBrush foreColorBrush;
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        public WPFMedia.SolidColorBrush ForeColorBrush
        {
            get
            {
                if (foreColorBrush == null)
                    foreColorBrush = new WPFMedia.SolidColorBrush(Helper.GetColor(ForeColor));
                return foreColorBrush;
            }
        }

        public string FullPath
        {
            get
            {
                if (owner == null)
                    return null;

                string result = "";
                TreeNode n = this;
                while (n != null)
                {
                    // Builds the path from the node upward, prepending each ancestor's text; for
                    // root "A" and child "B" with separator "/", the result is "A/B".
                    result = n.Text + (result == "" ? "" : owner.PathSeparator) + result;
                    n = n.Parent;
                }

                return result;
            }
        }

        public int Index
        {
            // Root nodes live in the owner's Nodes, so a root node needs an owner here.
            get { return (Parent == null ? owner.Nodes : Parent.Nodes).IndexOf(this); }
        }

        public TreeNode NextNode
        {
            get
            {
                TreeNodeCollection col = Parent == null ? owner.Nodes : Parent.Nodes;
                int ind = Index;
                // The last node among its siblings gets null.
                if (ind + 1 < col.Count)
                    return col[ind + 1];
                return null;
            }
        }
        public TreeNode PrevNode
        {
            get
            {
                TreeNodeCollection col = Parent == null ? owner.Nodes : Parent.Nodes;
                int ind = Index;
                if (ind - 1 >= 0)
                    return col[ind - 1];
                return null;
            }
        }

        public object Tag { get; set; }

        public Rectangle Bounds
        {
            get { return bounds; }
        }

        internal void SetBounds(Rectangle bounds)
        {
            this.bounds = bounds;
        }

        private void ExpandPath()
        {
            TreeNode n = Parent;
            while (n != null)
            {
                n.IsExpanded = true;
                n = n.Parent;
            }
        }


        /// <summary>
        /// Passes the owner to the child collection so the nodes below share it.
        /// </summary>
        internal void SetOwner(TreeView owner)
        {
            this.owner = owner;
            Nodes.SetOwner(owner);
        }

        internal void SetParent(TreeNode parent)
        {
            Parent = parent;
        }

        internal TreeView Owner
        {
            get { return owner; }
        }

        internal void ResetImageSource()
        {
            imageSource = null;
            RaisePropertyChanged("ImageSource");
            RaisePropertyChanged("ImageSourceWidth");
            RaisePropertyChanged("ImageSourceHeight");
        }

        internal void ResetImageSourceAll()
        {
            ResetImageSource();
            // Recurses so every descendant re-reads its image.
            for (int i = 0; i < Nodes.Count; i++)
            {
                Nodes[i].ResetImageSourceAll();
            }
        }

        public void Expand()
        {
            IsExpanded = true;
        }
        
        public void Collapse()
        {
            IsExpanded = false;
        }

        public void ExpandAll()
        {
            Expand();
            // Parents are expanded before their children, so before-expand events fire from the
            // top down.
            for (int i = 0; i < Nodes.Count; i++)
            {
                Nodes[i].ExpandAll();
            }
        }

        public void CollapseAll()
        {
            Collapse();
            for (int i = 0; i < Nodes.Count; i++)
            {
                Nodes[i].CollapseAll();
            }
        }
        public void BeginEdit()
        {
            NodeLabelEditEventArgs args = new NodeLabelEditEventArgs(this);
            // BeginEdit requires an owner. A handler that sets CancelEdit stops the edit before
            // any state changes.
            owner.DoOnBeforeLabelEdit(args);
            if (!args.CancelEdit)
            {
                savedText = Text;
                IsEditing = true;
                owner.SetEditedNode(this);
            }
        }

        public void EndEdit(bool cancel)
        {
            // A cancelled edit passes a null label. Text is set back to its saved value before the
            // after-edit event, so handlers see the old Text and the edited text in args.Label.
            // Text becomes args.Label only if neither the caller nor a handler cancelled.
            NodeLabelEditEventArgs args = new NodeLabelEditEventArgs(this, cancel ? null : Text);
            Text = savedText;
            owner.DoOnAfterLabelEdit(args);
            if (args.CancelEdit)
                cancel = true;

            IsEditing = false;
            if (!cancel)
                Text = args.Label;
            owner.SetEditedNode(null);
        }

        public void Remove()
        {
            if (Parent != null)
                Parent.Nodes.Remove(this);
            else
                owner.Nodes.Remove(this);
        }

        public TreeNode()
        {
            // Children added by the other constructors go into this collection, so it is created
            // first.
            Nodes = new TreeNodeCollection(this);
            backColor = Drawing.SystemColors.Window;
            foreColor = Drawing.SystemColors.WindowText;
        }

        public TreeNode(string text)
            : this()
        {
            Text = text;
        }

        public TreeNode(string text, TreeNode[] nodes)
            : this(text)
        {
            // Each child is added through Nodes.Add, in array order.
            foreach (TreeNode node in nodes)
            {
                Nodes.Add(node);
            }
        }
    }
}
