/*
 * Lets an embedded ISubObject share its parent's change tracking. The two wrapper classes forward
 * original-value and loaded-column operations to the parent's stores, prefixing keys with the
 * sub-object's path. Synchronise copies matching properties from another object and re-applies
 * linked properties. Both wrappers look up the parent store and path on first use and cache them,
 * so a sub-object first touched before it has a parent keeps a standalone store from then on.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace ObmeLor.Core;

public static class SubObjectExtensions
{
    // Use this method to update a subobject from an entity this lets you use sub objects as a placeholder for update with
    // lookups on stuff that shouldn't always be updated from the entity This method may need more work in the future
    // when (for instance) there's a lookup to an inhertited method without the appropriate field Also it doesnt update
    // the LoadedColumns, (ie if it shouldn't have a field but does this is not an issue
    public static bool Synchronise(this ISubObject obj, object Entity)
    {
        var res = false;
        // Copies each StandardProperty of the sub-object from the same-named property on Entity.
        // It skips ID, members declared on BaseObject and obsolete properties whose name contains
        // "Link"; names missing on Entity are left alone.
        foreach (var rp in DatabaseSchema.Properties(obj.GetType()))
        {
            if (rp.Name == "ID")
            {
                continue;
            }

            if (rp is StandardProperty sp)
            {
                if (sp.Property.DeclaringType.Equals(typeof(BaseObject)))
                {
                    continue;
                }
                
                if (rp.IsObsolete && rp.Name.Contains("Link"))
                {
                    continue;
                }

                var p = DatabaseSchema.Property(Entity.GetType(), rp.Name);
                if (p is not null)
                {
                    rp.Setter()(obj, p.Getter()(Entity));
                }
            }
        }

        // The result is true only when at least one linked property was updated; the property
        // copies above do not affect it.
        foreach (var lp in LinkedProperties.Find(obj, out var prnt))
        {
            lp.Update(obj, prnt);
            res = true;
        }

        return res;
    }
}

public class SubObjectOriginalValues : IOriginalValues
{
    public SubObjectOriginalValues(ISubObject obj)
    {
        Object = obj;
    }

    private ISubObject Object { get; set; }

    private IOriginalValues RootDictionary
    {
        get
        {
            // Falls back to a new standalone store when the sub-object has no parent; either way,
            // the first result is kept.
            if (_rootDictionary is null)
            {
                _rootDictionary = LinkedProperties.GetParent(Object)?.OriginalValueList ??
                                  new OriginalValues();
            }
            return _rootDictionary;
        }
    }

    private IOriginalValues? _rootDictionary;

    private string RootPath
    {
        get
        {
            if (_rootPath is null)
            {
                _rootPath = LinkedProperties.GetPath(Object) + ".";
            }
            return _rootPath;
        }
    }

    private string?_rootPath;

    /// <summary>
    /// E.g. path "Address" maps key "Street" to "Address.Street" in the parent's store.
    /// </summary>
    private string ChangeKey(string key)
    {
        return RootPath + key;
    }
    public bool ContainsKey(string key)
    {
        return RootDictionary.ContainsKey(ChangeKey(key));
    }

    public void Clear()
    {
        foreach (var (key,_) in RootDictionary)
        {
            // Only entries under this sub-object's path are removed; the parent's other original
            // values remain.
            if (key.StartsWith(RootPath))
            {
                RootDictionary.Remove(key);
            }
        }
    }

    public void Remove(string key)
    {
        RootDictionary.Remove(ChangeKey(key));
    }

    public object? this[string key] {
        get => RootDictionary[ChangeKey(key)];
        set => RootDictionary[ChangeKey(key)] = value;
    }

    public bool TryAdd(string key, object? value)
    {
        return RootDictionary.TryAdd(ChangeKey(key), value);
    }

    public bool TryGetValue(string key, out object? value)
    {
        return RootDictionary.TryGetValue(ChangeKey(key), out value);
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator()
    {
        // Lists only entries under the path, with the prefix stripped: "Address.Street" is
        // returned as "Street".
        return RootDictionary.Where(x => x.Key.StartsWith(RootPath))
            .Select(x => new KeyValuePair<string, object?>(x.Key[RootPath.Length..], x.Value)).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}

/// <summary>
/// Loaded-column counterpart of SubObjectOriginalValues, with the same lazily cached parent store
/// and path and keys prefixed the same way.
/// </summary>
public class SubObjectLoadedColumns : ILoadedColumns
{
    public SubObjectLoadedColumns(ISubObject obj)
    {
        Object = obj;
    }

    private ISubObject Object { get; set; }

    private ILoadedColumns RootSet
    {
        get
        {
            if (_rootSet is null)
            {
                _rootSet = LinkedProperties.GetParent(Object)?.LoadedColumns ?? new LoadedColumns();
            }
            return _rootSet;
        }
    }

    private ILoadedColumns? _rootSet;


    private string RootPath
    {
        get
        {
            if (_rootPath is null)
            {
                _rootPath = LinkedProperties.GetPath(Object) + ".";
            }
            return _rootPath;
        }
    }

    private string?_rootPath;
    private string ChangeKey(string key)
    {
        return RootPath + key;
    }

    public bool Add(string key)
    {
        return RootSet.Add(ChangeKey(key));
    }

    public bool Contains(string key)
    {
        return RootSet.Contains(ChangeKey(key));
    }

    public IEnumerator<string> GetEnumerator()
    {
        // Yields only columns under the path, with the prefix removed.
        return RootSet.Where(x => x.StartsWith(RootPath)).Select(x => x[RootPath.Length..]).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}
