/*
 * Describes one query as an entity type plus an optional filter, columns, sort order and range.
 * The untyped form holds the type as a Type value, and the generic form is fixed to one entity.
 * Keyed variants add a string key, which the generic one defaults to the entity's class name. Both
 * forms expose the same IQueryDef view, so MultiQueryRequest.AddQuery can read the type and parts
 * without knowing the entity.
 */
using ObmeLor.Core;

namespace ObmeLor.Clients;

public class QueryDef : IQueryDef
{
    public QueryDef(Type type)
    {
        Type = type;
    }
    public QueryDef(Type type, IFilter? filter = null, IColumns? columns = null, ISortOrder? sort = null, CoreRange? range = null)
    {
        Type = type;
        Filter = filter;
        Columns = columns;
        SortOrder = sort;
        Range = range;
    }
    public Type Type { get; private set; }
    public IFilter? Filter { get; set; }
    public IColumns? Columns { get; set; }
    public ISortOrder? SortOrder { get; set; }
    public CoreRange? Range { get; set; }
}
public class QueryDef<T> : IQueryDef where T : Entity, IRemotable, IPersistent, new()
{
    public QueryDef(Filter<T>? filter = null, Columns<T>? columns = null, SortOrder<T>? sortorder = null, CoreRange range = null)
    {
        Filter = filter;
        Columns = columns;
        SortOrder = sortorder;
        Range = range;
    }
    
    public Type Type => typeof(T);
    public Filter<T>? Filter { get; }
    public Columns<T>? Columns { get; }
    public SortOrder<T>? SortOrder { get; }
    public CoreRange? Range { get; set; }
    /// <summary>
    /// These explicit implementations hand out the typed parts through the untyped interface. The
    /// typed properties are get-only, so only Range can change after construction.
    /// </summary>
    IFilter? IQueryDef.Filter => Filter;
    IColumns? IQueryDef.Columns => Columns;
    ISortOrder? IQueryDef.SortOrder => SortOrder;
}


public class KeyedQueryDef : QueryDef, IKeyedQueryDef
{
    public string Key { get; }
    /// <summary>
    /// Calls the one-argument base constructor and then sets each part, which gives the same result
    /// as the full base constructor.
    /// </summary>
    public KeyedQueryDef(string key, Type type, IFilter? filter = null, IColumns? columns = null, ISortOrder? sortOrder = null, CoreRange? range = null) : base(type)
    {
        Key = key;
        this.Filter = filter;
        this.Columns = columns;
        this.SortOrder = sortOrder;
        this.Range = range;
    }
}
public class KeyedQueryDef<T> : QueryDef<T>, IKeyedQueryDef where T : Entity, IRemotable, IPersistent, new()
{
    public string Key { get; }
    public KeyedQueryDef(string key, Filter<T>? filter = null, Columns<T>? columns = null, SortOrder<T>? sortorder = null, CoreRange? range = null) : base(filter, columns, sortorder, range)
    {
        Key = key;
    }
    public KeyedQueryDef(Filter<T>? filter = null, Columns<T>? columns = null, SortOrder<T>? sortorder = null, CoreRange? range = null) : base(filter, columns, sortorder, range)
    {
        // Without a key, the entity's short class name is used, so an entity class named Job gets
        // the key "Job", and two such queries on one entity share a key.
        Key = typeof(T).Name;
    }
}
