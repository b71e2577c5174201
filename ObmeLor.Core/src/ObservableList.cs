using System;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    /// <summary>
    /// Represents a list of Entity derived objects, and provides 'scripting' or
    /// 'tracking' events when data in the item is changed, along with the
    /// list itself being serialized and suitable for binding to QComboBox/QListViews.
    ///
    /// This version does not track original/loaded values, but could be updated
    /// to do so, possibly.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ObservableList<T> : List<T>, IBaseObject where T : BaseObject, new()
    {
        public event EventHandler? OnChanged;

        private bool _observing = true;
        private readonly List<T> OriginalItems = new List<T>();

        public bool IsObserving() => _observing;

        public void SetObserving(bool active) => _observing = active;

        public bool IsChanged() => QueryChanged();

        public void CancelChanges()
        {
            Clear();
            AddRange(OriginalItems);
            // Restores the last committed snapshot; with no commit yet it empties the list. Clear
            // and AddRange raise Changed, so the flag is reset last.
            bChanged = false;
        }

        public void CommitChanges()
        {
            OriginalItems.Clear();
            // The snapshot holds the same item references, so property edits on items are not
            // rolled back, only membership.
            OriginalItems.AddRange(this);
            bChanged = false;
        }

        private bool QueryChanged()
        {
            if (bChanged) return true;
            foreach (var item in this)
                if (item.IsChanged()) return true;
            return false;
        }

        private bool bApplyingChanges = false;
        private bool bChanged = false;

        private void Changed()
        {
            bChanged = true;
            // Guard stops a handler that edits the list from raising OnChanged again recursively;
            // bChanged is still set.
            if (!bApplyingChanges)
            {
                bApplyingChanges = true;
                OnChanged?.Invoke(this, new EventArgs());
                bApplyingChanges = false;
            }
        }

        public new void Add(T item)
        {
            base.Add(item);
            item.PropertyEdited += Item_PropertyChanged;
            Changed();
        }

        private void Item_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Changed();
        }

        public new void AddRange(IEnumerable<T> collection)
        {
            base.AddRange(collection);
            // The collection is enumerated twice, so a lazy sequence must give the same items each
            // time.
            foreach (var item in collection)
                item.PropertyEdited += Item_PropertyChanged;
            Changed();
        }

        public new void Clear()
        {
            // Handlers are detached before removal so cleared items stop marking this list as
            // changed.
            foreach (var item in this)
                item.PropertyEdited -= Item_PropertyChanged;
            base.Clear();
            Changed();
        }

        public new void Remove(T item)
        {
            // The handler is detached even when the item was not in the list.
            base.Remove(item);
            item.PropertyEdited -= Item_PropertyChanged;
            Changed();
        }
    }

    /// <summary>
    /// Represents a list of Entities.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class EntityList<T> : ObservableList<T> where T : Entity, new()
    {
    }
}
