/*
 * Holds an ordered, observable list of embedded media entries for a form layout value and stores
 * it through the storage entry API. Every change to the inner ObservableCollection is re-raised as
 * this object's CollectionChanged. Add, Remove, Clear and the AsByteArrays setter also raise
 * PropertyChanged for Values. Serialize stores only each entry's ID and thumbnail, and Deserialize
 * rebuilds entries from those pairs and sets Present from whether storage held a value. The IList
 * members pass straight to the inner collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObmeLor.Core;

public class DFLayoutEmbeddedMediaValues : IEnumerable<DFLayoutEmbeddedMediaValue>, INotifyPropertyChanged, IDFLayoutValue<List<DFLayoutEmbeddedMediaValue>>, INotifyCollectionChanged, IList
{
    /// <summary>
    /// Single backing store; the constructor subscribes to its CollectionChanged, so anything that
    /// mutates it, including the explicit IList members, is forwarded to listeners.
    /// </summary>
    private readonly ObservableCollection<DFLayoutEmbeddedMediaValue> _values = new();

    public DFLayoutEmbeddedMediaValues()
    {
        _values.CollectionChanged += _values_CollectionChanged;
    }

    private void _values_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => CollectionChanged?.Invoke(this, e);

    public DFLayoutEmbeddedMediaValue[] Values
    {
        get => _values.ToArray();
    }

    private bool _isPresent;

    public bool Present
    {
        get => _isPresent;

        set
        {
            if (_isPresent == value)
            {
                return;
            }

            _isPresent = value;
            OnPropertyChanged();
        }
    }

    public List<byte[]> AsByteArrays
    {
        // Null entries and entries whose Data is null are dropped by OfType, so the list can be
        // shorter than Count; e.g. three entries, one with null Data, yield two arrays.
        get => _values.Select(x => x?.Data).OfType<byte[]>().ToList();

        set
        {
            if (Equals(AsByteArrays, value))
            {
                return;
            }

            // Replaces all entries; each array becomes a new entry with an empty ID and no
            // thumbnail, and collection events fire once for the clear and once per added item.
            _values.Clear();
            foreach (var item in value)
            {
                var dflayout = new DFLayoutEmbeddedMediaValue
                {
                    ID = Guid.Empty,
                    Data = item
                };
                _values.Add(dflayout);
            }

            OnPropertyChanged(nameof(Values));
            OnPropertyChanged(nameof(AsByteArrays));
        }
    }

    public void Serialize(DFSaveStorageEntry storage)
    {
        var ser = new List<string>();
        foreach (var value in _values)
        {
            // Only the ID and thumbnail tuple is written per entry; Data is not part of the stored
            // form.
            ser.Add(Serialization.Serialize((value.ID, value.Thumbnail)));
        }

        // An empty collection writes nothing at all rather than an empty list.
        if (ser.Any())
        {
            storage.SetBlobValue(ser);
        }
    }

    public void Deserialize(DFLoadStorageEntry storage)
    {
        // Entries are cleared before Present is read, so a storage entry without a value leaves
        // the collection empty.
        _values.Clear();
        Present = storage.HasValue();
        if (Present)
        {
            var values = storage.GetValue<string[]>() ?? Array.Empty<string>();
            foreach (var value in values)
            {
                // Blank strings and entries whose ID is Guid.Empty are skipped, so the loaded
                // Count can be lower than the number of stored strings.
                if (value.IsNullOrWhiteSpace())
                {
                    continue;
                }

                var (guid, thumbnail) = Serialization.Deserialize<(Guid, byte[])>(value);
                if (guid == Guid.Empty)
                {
                    continue;
                }

                _values.Add(new DFLayoutEmbeddedMediaValue{ID = guid, Thumbnail = thumbnail});
            }
        }
    }

    public IEnumerator<DFLayoutEmbeddedMediaValue> GetEnumerator()
    {
        return _values.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    public void Add(DFLayoutEmbeddedMediaValue value)
    {
        _values.Add(value);
        OnPropertyChanged(nameof(Values));
    }

    public void Remove(DFLayoutEmbeddedMediaValue value)
    {
        // The Contains check keeps PropertyChanged from firing when the value is not in the list.
        if (_values.Contains(value))
        {
            _values.Remove(value);
            OnPropertyChanged(nameof(Values));
        }
    }

    public void Clear()
    {
        _values.Clear();
        OnPropertyChanged(nameof(Values));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public event NotifyCollectionChangedEventHandler? CollectionChanged;

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Assigns and notifies only when the default equality comparer sees a change, and returns
    /// whether it did.
    /// </summary>
    protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = "")
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    #region ICollection<> Interface

    public int Count => ((ICollection<DFLayoutEmbeddedMediaValue>)_values).Count;

    public bool IsReadOnly => ((ICollection<DFLayoutEmbeddedMediaValue>)_values).IsReadOnly;

    #endregion

    #region IList Interface

    public bool IsFixedSize => ((IList)_values).IsFixedSize;

    /// <summary>
    /// Explicit IList members pass straight through; they raise CollectionChanged through the
    /// forwarded event but not PropertyChanged for Values.
    /// </summary>
    int IList.Add(object? value)
        => ((IList)_values).Add(value);

    bool IList.Contains(object? value)
        => ((IList)_values).Contains(value);

    int IList.IndexOf(object? value)
        => ((IList)_values).IndexOf(value);

    void IList.Insert(int index, object? value)
        => ((IList)_values).Insert(index, value);

    object? IList.this[int index]
    {
        get => ((IList)_values)[index];
        set => ((IList)_values)[index] = value;
    }

    void IList.Remove(object? value)
        => ((IList)_values).Remove(value);

    public void RemoveAt(int index)
        => ((IList)_values).RemoveAt(index);

    #endregion

    #region ICollection Interface

    public bool IsSynchronized => ((ICollection)_values).IsSynchronized;
    public object SyncRoot => ((ICollection)_values).SyncRoot;

    public void CopyTo(Array array, int index)
        => ((ICollection)_values).CopyTo(array, index);

    #endregion
}
