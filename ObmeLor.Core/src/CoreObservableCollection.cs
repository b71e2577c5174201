using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace ObmeLor.Core
{
    /// <summary>
    /// An ObservableCollection whose bulk changes (AddRange, ReplaceRange, RemoveAll, Sort) raise
    /// one Reset notification instead of one per item.
    /// </summary>
    public class CoreObservableCollection<T> : ObservableCollection<T>
    {
        public CoreObservableCollection()
        {
        }

        public CoreObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        /// <summary>
        /// Both Count and the indexer may have changed, so both notices are raised before the Reset
        /// that tells listeners to re-read the whole list.
        /// </summary>
        private void Reset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public void AddRange(IEnumerable<T> items)
        {
            // Throws if a CollectionChanged handler tries to change the collection, because Items
            // is edited directly below with no per-item events.
            CheckReentrancy();
            foreach (var item in items)
                Items.Add(item);
            Reset();
        }

        public void ReplaceRange(IEnumerable<T> items)
        {
            CheckReentrancy();
            // The items are copied before clearing, so a lazy query over this collection is read
            // in full before its source is emptied.
            var list = items.ToList();
            Items.Clear();
            foreach (var item in list)
                Items.Add(item);
            Reset();
        }

        public void RemoveAll(Func<T, bool> predicate)
        {
            CheckReentrancy();
            // The matches are copied first so that removing them does not disturb the enumeration.
            // A Reset is raised even when nothing matched.
            foreach (var item in Items.Where(predicate).ToList())
                Items.Remove(item);
            Reset();
        }

        public void Sort<TKey>(Func<T, TKey> key)
        {
            // OrderBy is stable, so items with equal keys keep their current relative order.
            ReplaceRange(Items.OrderBy(key).ToList());
        }
    }
}
