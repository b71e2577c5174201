/*
 * Wraps a name-keyed dictionary of tables from a multi-query call and looks them up either by
 * explicit name or by type, in which case the key is typeof(T).Name. Typed helpers turn the
 * matching table into a CoreTable<T>, objects, an array or a list. The plain lookups throw
 * KeyNotFoundException on a missing key, while the OrDefault forms return null.
 */
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class QueryMultipleResults
{
    public Dictionary<string, CoreTable> Results { get; private set; }

    /// <summary>
    /// The constructor is internal, so only this assembly can build results. The dictionary
    /// reference is stored, not copied, so later changes to it show through.
    /// </summary>
    internal QueryMultipleResults(Dictionary<string, CoreTable> results)
    {
        Results = results;
    }

    public CoreTable this[string name] => Results[name];

    /// <summary>
    /// The key is the short type name without a namespace, so two types sharing a name map to one
    /// entry. The new typed table first takes the stored table's columns, then that table as a
    /// page.
    /// </summary>
    public CoreTable<T> Get<T>() where T : BaseObject, new()
    {
        var result = new CoreTable<T>();
        result.LoadColumns(Results[typeof(T).Name].Columns);
        result.AddPage(Results[typeof(T).Name]);
        return result;
    }

    public IEnumerable<T> GetObjects<T>()
        where T : BaseObject, new()
    {
        return Results[typeof(T).Name].ToObjects<T>();
    }

    public T[] GetArray<T>()
        where T : BaseObject, new()
    {
        return Results[typeof(T).Name].ToArray<T>();
    }
    
    public List<T> GetList<T>()
        where T : BaseObject, new()
    {
        return Results[typeof(T).Name].ToList<T>();
    }
    
    public CoreTable Get(string name)
    {
        return Results[name];
    }

    public CoreTable? GetOrDefault(string name)
    {
        return Results.GetValueOrDefault(name);
    }
    
    /// <summary>
    /// This overload has no BaseObject constraint because the table is returned untyped.
    /// </summary>
    public CoreTable? GetOrDefault<T>()
    {
        return Results.GetValueOrDefault(typeof(T).Name);
    }
    
    public IEnumerable<T>? GetObjectsOrDefault<T>()
        where T : BaseObject, new()
    {
        return Results.GetValueOrDefault(typeof(T).Name)?.ToObjects<T>();
    }
}
