/*
 * Represents a flat list of document-set nodes as a tree for WPF binding. DocumentSetNodes owns
 * every node in one list, and each DocumentSetNode keeps a back-reference to that owner. A node's
 * children are found by asking the owner for nodes whose Parent matches its ID. Roots are the
 * nodes whose Parent is Guid.Empty. Each node gets one empty Blocks entry per owner column when it
 * is created, so Columns must be set before any node is added.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Selnoto.Classes;
using ObmeLor.Clients;
using ObmeLor.Core;
using ObmeLor.Wpf;
using Button = System.Windows.Controls.Button;

namespace PrivaTor
{
    public class DocumentSetNode : INotifyPropertyChanged
    {
        private DocumentSetNodes _owner;
        
        private Guid _id;

        /// <summary>
        /// Rebuilt on every read by filtering the owner's list, so the returned collection is a
        /// snapshot: adding to it does not change the owner, and nodes added later appear only on
        /// the next read.
        /// </summary>
        public ObservableCollection<DocumentSetNode> Children => _owner.GetChilden(_id);
        
        public Guid ID { get { return _id; } set { _id = value; RaisedOnPropertyChanged("ID"); } }
        
        private Guid _parent;
        public Guid Parent { get { return _parent; } set { _parent = value; RaisedOnPropertyChanged("Parent"); } }

        private string _description;
        public string Description { get { return _description; } set { _description = value; RaisedOnPropertyChanged("Description"); } }

        private string _details;
        public string Details { get { return _details; } set { _details = value; RaisedOnPropertyChanged("Details"); } }
        
        public Dictionary<string, string> Blocks { get; private set; }

        public event PropertyChangedEventHandler? PropertyChanged;

        public void RaisedOnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        
        /// <summary>
        /// Copies the owner's current columns into Blocks with empty values, so for columns "A" and
        /// "B" a new node starts with Blocks {A:"", B:""}.
        /// </summary>
        public DocumentSetNode(DocumentSetNodes owner)
        {
            _owner = owner;
            Blocks = new Dictionary<string, string>();
            foreach (var block in owner.Columns)
                Blocks[block] = "";
        }

        /// <summary>
        /// Sets the fields directly, so no PropertyChanged is raised for the initial ID and Parent.
        /// </summary>
        public DocumentSetNode(DocumentSetNodes owner, Guid id, Guid parent) : this(owner)
        {
            _id = id;
            _parent = parent;
        }
    }

    public class DocumentSetNodes
    {
        /// <summary>
        /// Returns a fresh snapshot of the root nodes, those with Parent equal to Guid.Empty, on
        /// each access.
        /// </summary>
        public ObservableCollection<DocumentSetNode> Nodes =>
            new ObservableCollection<DocumentSetNode>(_nodes.Where(x => x.Parent == Guid.Empty));
        
        /// <summary>
        /// Kept as the enumerable that was passed in and read again by each node constructor.
        /// </summary>
        public IEnumerable<string> Columns { get; private set; }
        
        private List<DocumentSetNode> _nodes;

        public DocumentSetNodes(IEnumerable<string> columns)
        {
            _nodes = new List<DocumentSetNode>();
            Columns = columns;
        }
        
        /// <summary>
        /// Does not check for an existing node with the same ID, so duplicates can be added.
        /// </summary>
        public DocumentSetNode Add(Guid id, Guid parent)
        {
            var item = new DocumentSetNode(this, id, parent);
            _nodes.Add(item);
            return item;
        }

        /// <summary>
        /// Excludes the node itself, so a node whose Parent equals its own ID is not listed as its
        /// own child.
        /// </summary>
        public ObservableCollection<DocumentSetNode> GetChilden(Guid id) =>
            new ObservableCollection<DocumentSetNode>(this._nodes.Where(x => x.Parent.Equals(id) && x.ID != id));

        /// <summary>
        /// Returns the first node with a matching ID, or null if there is none.
        /// </summary>
        public DocumentSetNode? GetNode(Guid id) =>
            _nodes.FirstOrDefault(x => x.ID == id);
    }
}
