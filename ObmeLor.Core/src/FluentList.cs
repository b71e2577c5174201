using System;
using System.Collections;
using System.Collections.Generic;

namespace ObmeLor.Core
{
    /// <summary>
    /// A list of unique values with chainable methods, which raises an event when its contents change.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class FluentList<T> : IEnumerable<T>
    {
        /// <summary>
        /// Holds each value at most once; duplicates are checked with Contains, so every add is a
        /// linear scan.
        /// </summary>
        private readonly List<T> _values = new List<T>();
        
        /// <summary>
        /// Is the list currently enabled? If it is not enabled, then no OnChanged events are raised.
        /// </summary>
        private int _enabled = 0;
        /// <summary>
        /// Changes
        /// </summary>
        private bool _changed = false;

        public bool Enabled
        {
            get => _enabled == 0;
            // Setting false twice needs setting true twice; setting true on an enabled list
            // leaves it enabled.
            set
            {
                if (value)
                {
                    EndUpdate();
                }
                else
                {
                    BeginUpdate();
                }
            }
        }

        public T this[int i]
        {
            get => _values[i];
            set
            {
                _values[i] = value;
                _changed = true;
                // Assigning an index always marks the list changed, even when the value is the
                // same or already present elsewhere, so uniqueness is not enforced here.
                Changed();
            }
        }
        
        public int Count => _values.Count;

        public IEnumerator<T> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        /// <summary>
        /// Add a value to the FluentList
        /// </summary>
        /// <param name="value">The value</param>
        /// <returns></returns>
        public FluentList<T> Add(T value)
        {
            if (!_values.Contains(value))
            {
                _changed = true;
                _values.Add(value);
            }
            return Changed();
        }
        
        /// <summary>
        /// Add a collection of values to the FluentList
        /// </summary>
        /// <param name="values">The values</param>
        /// <returns></returns>
        public FluentList<T> AddRange(params T[] values)
        {
            foreach (var value in values)
            {
                if (!_values.Contains(value))
                {
                    _changed = true;
                    _values.Add(value);
                }
            }

            return Changed();
        }
        
        /// <summary>
        /// Add a collection of values to the FluentList
        /// </summary>
        /// <param name="values">The values</param>
        /// <returns></returns>
        public FluentList<T> AddRange(IEnumerable<T> values)
        {
            foreach (var value in values)
            {
                if (!_values.Contains(value))
                {
                    _changed = true;
                    _values.Add(value);
                }
            }

            return Changed();
        }

        /// <summary>
        /// Remove a value from the FluentList
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public FluentList<T> Remove(T value)
        {
            // Keeps an earlier pending change when this value was absent.
            _changed = _values.Remove(value) || _changed;
            return Changed();
        }
        
        /// <summary>
        /// Remove the value at the given index from the FluentList
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public FluentList<T> RemoveAt(int index)
        {
            // An out-of-range index is ignored rather than throwing, unlike the indexer.
            if (index >= 0 && index < _values.Count)
            {
                _values.RemoveAt(index);
                _changed = true;
            }

            return Changed();
        }

        /// <summary>
        /// Remove a collection of values from the FluentList
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public FluentList<T> RemoveRange(params T[] values)
        {
            foreach (var value in values)
            {
                _changed = _values.Remove(value) || _changed;
            }
            return Changed();            
        }

        /// <summary>
        /// Remove a collection of values from the FluentList
        /// </summary>
        /// <param name="values"></param>
        /// <returns></returns>
        public FluentList<T> RemoveRange(IEnumerable<T> values)
        {
            foreach (var value in values)
            {
                _changed = _values.Remove(value) || _changed;
            }
            return Changed();            
        }
        
        public delegate void FluentListChangedEvent(object sender, EventArgs args);

        public event FluentListChangedEvent? OnChanged;

        /// <summary>
        /// Remove all objects from the collection
        /// </summary>
        /// <returns></returns>
        public FluentList<T> Clear()
        {
            if (_values.Count > 0)
            {
                _values.Clear();
                _changed = true;
            }

            return Changed();
        }
        
        /// <summary>
        /// Disables the FluentList from raising events until EndUpdate is called.
        /// </summary>
        /// <returns></returns>
        public FluentList<T> BeginUpdate()
        {
            _enabled += 1;
            return this;
        }
        
        /// <summary>
        /// Is called at the end of all Fluent Methods. If enabled and changed, raises an event
        /// and resets the changed flag.
        /// </summary>
        /// <returns></returns>
        private FluentList<T> Changed()
        {
            // Clearing the flag before invoking means a handler that modifies the list raises its
            // own fresh event.
            if (_enabled == 0 && _changed)
            {
                _changed = false;
                OnChanged?.Invoke(this, new EventArgs()); 
            }
            return this;
        }
        
        /// <summary>
        /// Enables the FluentList to raise events. If events were raised while the FluentList was disabled, then an
        /// event will be raised when EndUpdate is called.
        /// </summary>
        /// <returns></returns>
        public FluentList<T> EndUpdate()
        {
            // The counter is floored at zero, so an extra EndUpdate leaves the list enabled.
            if (_enabled > 0)
                _enabled -= 1;
            return Changed();
        }
        
    }
}
