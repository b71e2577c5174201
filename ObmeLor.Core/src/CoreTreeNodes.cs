/*
 * Keeps a tree of CoreTreeNode items keyed by TKey, with parent links stored on each node rather
 * than child lists. Add records every node in an ordered list and an id lookup, and also in the
 * observable Nodes collection when its parent equals DefaultKey. Child queries scan the whole list
 * each time. Load rebuilds the tree from a table by extracting the id and parent id of each row
 * with expressions.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Linq.Expressions;

namespace ObmeLor.Core;

/// <summary>
///     Tree structure that is not dependent on using 
///     a CoreRow for each node (to allow, for example, using UI Nodes without a corresponding
///     table row).
/// </summary>    
public class CoreTreeNodes<TKey>
{
    /// <summary>
    /// Holds every node in insertion order; child lookups and row searches scan this list.
    /// </summary>
    private List<CoreTreeNode<TKey>> _nodes;
    private Dictionary<TKey, CoreTreeNode<TKey>> _nodeMap;
    
    /// <summary>
    ///     The .Nodes collection provides the root nodes of the tree.
    ///      DefaultKey is the "parent" value for root nodes.
    /// </summary>
    public TKey DefaultKey { get; set; }

    public CoreTreeNode<TKey>? this[TKey id] => _nodeMap.GetValueOrDefault(id);
    
    public ObservableCollection<CoreTreeNode<TKey>> Nodes { get; } = new ObservableCollection<CoreTreeNode<TKey>>();
    
    public CoreTreeNodes(TKey defaultKey)
    {
        _nodes = new List<CoreTreeNode<TKey>>();
        _nodeMap = new Dictionary<TKey, CoreTreeNode<TKey>>();
        DefaultKey = defaultKey;
    }

    public CoreTreeNode<TKey> Add(TKey id, TKey parent, CoreRow row)
    {
        var node = new CoreTreeNode<TKey>(this, id, parent, row);
        _nodes.Add(node);
        // A repeated id replaces the lookup entry, but the earlier node stays in _nodes and Nodes.
        _nodeMap[id] = node;
        if (Equals(node.Parent, DefaultKey))
            Nodes.Add(node);
        return node;
    }

    public void Clear()
    {
        _nodes.Clear();
        _nodeMap.Clear();
        Nodes.Clear();
    }
    
    public CoreTreeNode<TKey>? Find(TKey id)
    {
        return _nodeMap.GetValueOrDefault(id);
    }
    
    public CoreTreeNode<TKey>? Find(CoreRow row)
    {
        // A linear scan that returns the first node whose Row compares equal with ==.
        return _nodes.FirstOrDefault(x => x.Row == row);
    }
    
    #region Implicitly using CoreRows via Expression trees
    
    /// <summary>
    /// Yields the node itself first, then its descendants depth-first; an unknown id yields
    /// nothing.
    /// </summary>
    public IEnumerable<CoreTreeNode<TKey>> GetChildren(TKey id)
    {
        if (!_nodeMap.TryGetValue(id, out var root))
            yield break;
        yield return root;
        
        var children = GetChildrenOfParent(id);
        foreach (var child in children)
            foreach (var grandchild in GetChildren(child.ID))
                yield return grandchild;
        
    }

    public IEnumerable<CoreTreeNode<TKey>> GetChildrenOfParent(TKey id)
    {
        // Excluding a node that names itself as parent keeps GetChildren and Depth from recursing
        // into it forever.
        return _nodes.Where(x => 
            Equals(x.Parent, id) &&
            !Equals(x.ID, id)
            );
    }

    public void Load<T>(CoreTable table, Expression<Func<T, TKey>> id, Expression<Func<T, TKey>> parentid)
    {
        // Clearing first means the tree reflects only this table, and roots keep the table's row
        // order.
        Clear();
        foreach (var row in table.Rows)
        {
            var identifier = row.Get(id, true);
            var parentId = row.Get(parentid, true);
            
            Add(identifier, parentId, row);
        }
    }
    #endregion

    #region Event plumbing
    public delegate void ColumnChangedEventHandler(CoreTreeNode<TKey> node, string column);
    
    public event ColumnChangedEventHandler? ColumnChanged;
    
    /// <summary>
    /// Called by the node's indexer setter after a column value is written.
    /// </summary>
    internal void DoColumnChanged(CoreTreeNode<TKey> node, string column)
    {
        ColumnChanged?.Invoke(node, column);
    }
    #endregion
    
    /// <summary>
    /// Gives the level count of the deepest root subtree; an empty tree gives 0.
    /// </summary>
    public int Depth()
    {
        int result = 0;
        foreach (var node in Nodes.Where(x => Equals(DefaultKey, x.Parent)))
        {
            result = Math.Max(result, node.Depth());
        }

        return result;
    }
}
