/*
 * Wraps a CoreRow as a node of a CoreTreeNodes tree, identified by an ID and linked upward through
 * a Parent key, and raises PropertyChanged so bound views refresh. The node keeps no child list of
 * its own. Children, GetParent, Index, Number and Depth query the owner on each call, so they
 * reflect its current nodes. Writes through the string indexer change the row and are reported
 * through the owner's ColumnChanged event rather than PropertyChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using ObmeLor.Core;

namespace ObmeLor.Core;

public class CoreTreeNode<TKey> : INotifyPropertyChanged, ICoreTreeNode
{
    private CoreTreeNodes<TKey> _owner;
    
    private TKey _id;
    private TKey _parent;
    private object? _image;
    private CoreRow _row;
    
    /// <summary>
    /// Rebuilt from the owner's full node list on every access, so adding to the returned
    /// collection does not change the tree.
    /// </summary>
    public ObservableCollection<CoreTreeNode<TKey>> Children => new ObservableCollection<CoreTreeNode<TKey>>(_owner.GetChildrenOfParent(_id));

    object ICoreTreeNode.ID
    {
        get => ID!;
        set
        {
            if (Equals(ID, value))
                return;
            // The cast throws if value is not a TKey.
            ID = (TKey)value!;
            RaisedOnPropertyChanged("ID");
        }
    }

    public TKey ID
    {
        get => _id;
        set
        {            
            if (Equals(_id, value))
                return;
            _id = value;
            // Children is notified too, because child lookup is keyed on this node's ID.
            RaisedOnPropertyChanged("Children");
            RaisedOnPropertyChanged("ID");
            RaisedOnPropertyChanged("ID");
            RaisedOnPropertyChanged("ID");
        }
    }

    object ICoreTreeNode.Parent
    {
        get => Parent!;
        set
        {
            if (Equals(Parent, value))
                return;
            Parent = (TKey)value!;
            RaisedOnPropertyChanged("Parent");
        }
    }
    public TKey Parent
    {
        get => _parent;
        set
        {
            if (Equals(_parent, value))
                return;
            _parent = value;
            RaisedOnPropertyChanged("Parent");
            RaisedOnPropertyChanged("Parent");
            RaisedOnPropertyChanged("Parent");
        }
    }

    public object? Image
    {
        get => _image;
        set
        {
            if (Equals(_image, value))
                return;
            _image = value;
            RaisedOnPropertyChanged("Image");
            RaisedOnPropertyChanged("Image");
        }
    }

    public CoreRow Row
    {
        get => _row;
        set
        {
            if (Equals(_row, value))
                return;
            _row = value;
            RaisedOnPropertyChanged("Row");
            RaisedOnPropertyChanged("Row");
            // "Item[]" tells bindings on the string indexer to re-read every column.
            RaisedOnPropertyChanged("Item[]");
        }
    }

    public object? this[string column]
    {
        get => Row[column];
        set
        {
            Row[column] = value;
            _owner.DoColumnChanged(this, column);
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    
    public void RaisedOnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public CoreTreeNode(CoreTreeNodes<TKey> owner, CoreRow row)
    {
        _owner = owner;
        _row = row;
    }

    public CoreTreeNode(CoreTreeNodes<TKey> owner, TKey id, TKey parent, CoreRow row)
        : this(owner, row)
    {
        _id = id;
        _parent = parent;
    }

    public CoreTreeNode<TKey>? GetParent()
    {
        // Returns null when no node has the parent key, which is the usual case for roots whose
        // Parent is DefaultKey.
        return _owner[_parent];
    }

    /// <summary>
    /// Returns the 1-based position among the parent's children, or among the owner's root Nodes
    /// when there is no parent. A node found in neither gives 0.
    /// </summary>
    public int Index()
    {
        var parent = GetParent();
        if (parent != null)
            return parent.Children.IndexOf(this) + 1;
        return _owner.Nodes.IndexOf(this) + 1;
    }

    /// <summary>
    /// Lets callers refresh bindings after changing the row's contents in place, without replacing
    /// Row.
    /// </summary>
    public void InvalidateData()
    {
        RaisedOnPropertyChanged("Row");
        RaisedOnPropertyChanged("Item[]");
    }

    public string Number {
        get
        {
            // Each ancestor's index is prefixed, so the third child of the second root starts with
            // "3", then becomes "2.3".
            var index = Index().ToString();
            var parent = GetParent();
            while (parent != null)
            {
                var pindex = parent.Index();
                index = $"{pindex}.{index}";
                parent = parent.GetParent();
            }

            return index;
        }
    }

    /// <summary>
    /// Counts levels including this node: a leaf is 1, and a node whose deepest child is a leaf is
    /// 2.
    /// </summary>
    public int Depth()
    {
        var result = 0;
        foreach (var child in Children)
            result = Math.Max(result, child.Depth());
        return 1 + result;
    }                                 
}
