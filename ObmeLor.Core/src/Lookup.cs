/*
 * Multi-map from a key to a list of distinct elements, stored as a dictionary of lists and exposed
 * as a sequence of groupings. Add and AddRange create a key's list on first use and skip elements
 * already present, using the element type's default equality. Reading a missing key gives an empty
 * sequence instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public class MutableLookup<TKey, TElement> : IMutableLookup<TKey, TElement>
{
    
    private readonly Dictionary<TKey, List<TElement>> _data = new();

    public MutableLookup(){}
    /// <summary>
    /// Copies every group through Add, so repeated elements within one source group collapse to
    /// one.
    /// </summary>
    public MutableLookup(ILookup<TKey, TElement> source)
    {
        foreach (var group in source)
        {
            foreach (var element in group)
            {
                Add(group.Key, element);
            }
        }
    }

    /// <summary>
    /// Flattens every list; Count walks this sequence on each call, so it costs time proportional
    /// to the total number of elements.
    /// </summary>
    public IEnumerable<TElement> All => _data.Keys.Select(key => _data[key]).SelectMany(list => list);

    public int Count => All.Count();

    public IEnumerable<TElement> this[TKey key]
    {
        get
        {
            // Returns the stored list, not a copy, so later adds to that key show through.
            if (_data.TryGetValue(key, out List<TElement>? list))
                return list;
            return Array.Empty<TElement>();
        }
    }

    public bool Contains(TKey key) => _data.ContainsKey(key);
    
    public void Add(TKey key, TElement element)
    {
        if (!_data.TryGetValue(key, out List<TElement>? list))
        {
            list = new List<TElement>();
            _data.Add(key, list);
        }
        
        // List.Contains is a linear scan, so adding n elements to one key costs on the order of n
        // squared comparisons.
        if (!list.Contains(element))
            list.Add(element);
    }

    public void AddRange(TKey key, IEnumerable<TElement> elements)
    {
        if (!_data.TryGetValue(key, out List<TElement>? list))
        {
            list = new List<TElement>();
            _data.Add(key, list);
        }
        
        // Elements already in the key's list are filtered out before they are appended.
        list.AddRange(elements.Where(x => !list.Contains(x)));
    }

    /// <summary>
    /// Removing an absent key does nothing.
    /// </summary>
    public void Remove(TKey key)
    {
        _data.Remove(key);
    }

    public IEnumerator<IGrouping<TKey, TElement>> GetEnumerator()
    {
        return GetGroupings().GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return GetGroupings().GetEnumerator();
    }
    
    /// <summary>
    /// Creates new grouping objects on each enumeration, each referring to the live list for its
    /// key.
    /// </summary>
    private IEnumerable<IGrouping<TKey, TElement>> GetGroupings()
    {
        return _data.Keys.Select(key => new LookupDictionaryGrouping<TKey, TElement>
        {
            Key = key,
            Elements = _data[key]
        });
    }
}

public class LookupDictionaryGrouping<TKey, TElement> : IGrouping<TKey, TElement>
{
    public IEnumerable<TElement> Elements { get; set; }
    public TKey Key { get; set; }

    public IEnumerator<TElement> GetEnumerator()
    {
        return Elements.GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return Elements.GetEnumerator();
    }
}
