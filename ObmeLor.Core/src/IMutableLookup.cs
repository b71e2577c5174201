using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

/// <summary>
/// IMutableLookup defines a lookup of keys, to values. It's like a more capable dictionary, that contains a collection
/// of values, indexed by a key, and those values are collections... IMutableLookup is used by AutoEntityGenerator
/// to store the caches of group-by columns.
/// </summary>
/// <typeparam name="TKey"></typeparam>
/// <typeparam name="TElement"></typeparam>
public interface IMutableLookup<TKey,TElement>: ILookup<TKey,TElement>
{
    /// <summary>
    /// Adds to the group for the key.
    /// </summary>
    void Add(TKey key, TElement element);
    /// <summary>
    /// Adds several elements to the group for the key.
    /// </summary>
    void AddRange(TKey key, IEnumerable<TElement> elements);
    /// <summary>
    /// Removes the key together with all of its elements.
    /// </summary>
    void Remove(TKey key);
}
