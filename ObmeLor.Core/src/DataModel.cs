/*
 * Keeps a named set of in-memory tables, each with its own stored filter, columns and sort order,
 * plus parent/child and lookup links between them, and fills them from the server in one batch.
 * Subclasses register tables through AddTable, AddChildTable and AddLookupTable, after the base
 * constructor has added company information, its logo and the current user. LoadModel builds one
 * query per loadable table, turning each child link into an in-query on the parent's filter. It
 * sends the queries together through Client.QueryMultiple and swaps the returned tables in by
 * name. AsDataSet then turns the tables and links into an ADO.NET DataSet with relations.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core;

public abstract class DataModel : IDataModel
{
    public abstract string Name { get; }

    /// <summary>
    /// One registered table: the current data plus the filter, columns and sort used the next time
    /// LoadModel runs. A null shouldLoad argument counts as true.
    /// </summary>
    public class DataModelTable (
        Type type,
        CoreTable table,
        bool isDefault,
        IFilter? filter,
        IColumns? columns,
        ISortOrder? sort,
        bool? shouldLoad = true
    )
    {
        private bool shouldLoad = shouldLoad ?? true;
        
        public Type Type { get; } = type;
        public CoreTable Table { get; set; } = table;
        public bool IsDefault { get; set; } = isDefault;
        public IFilter? Filter { get; set; } = filter;
        public IColumns? Columns { get; set; } = columns;
        public ISortOrder? Sort { get; set; } = sort;

        public bool ShouldLoad
        {
            // A table registered by alias only has no Type, so it can never be queried, whatever
            // ShouldLoad was set to.
            get => shouldLoad && Type is not null;
            set => shouldLoad = value;
        }
    }

    /// <summary>
    /// Kept in insertion order, with at most one link per parent/child table pair (see LinkTable).
    /// </summary>
    private readonly List<IDataModelRelationship> _relationships = new();

    /// <summary>
    /// Keyed by the name from TableName: the alias when one is given, else the entity's short name.
    /// </summary>
    private readonly Dictionary<string, DataModelTable> _tables = new();

    /// <summary>
    /// Every model starts with these three default tables. A subclass that adds one of them again
    /// under the same name is skipped silently by AddTable&lt;TType&gt;, while AddTable(Type, ...)
    /// throws.
    /// </summary>
    public DataModel()
    {
        AddTable<CompanyInformation>(default, default, default, isdefault: true);
        AddChildTable<CompanyInformation, Document>(x => x.Logo.ID, x => x.ID, isdefault: true, childalias: "CompanyLogo");
        // The user table is filtered to the single row whose ID equals ClientFactory.UserGuid,
        // read at the moment the model is constructed.
        AddTable<User>(Filter<User>.Where(x => x.ID).IsEqualTo(ClientFactory.UserGuid), default, default, isdefault: true);
    }

    public IEnumerable<KeyValuePair<string, DataModelTable>> ModelTables => _tables;
    public IEnumerable<IDataModelRelationship> Relations => _relationships;
    /// <summary>
    /// Each enumeration converts every table again; the resulting DataTables are not cached.
    /// </summary>
    public IEnumerable<DataTable> Tables => _tables.Select(x => x.Value.Table.ToDataTable(x.Key));
    public IEnumerable<DataTable> DefaultTables => _tables.Where(x => x.Value.IsDefault).Select(x => x.Value.Table.ToDataTable(x.Key));
    public IEnumerable<string> DefaultTableNames => _tables.Where(x => x.Value.IsDefault).Select(x => x.Key);
    public IEnumerable<string> TableNames => _tables.Select(x => x.Key);

    /// <summary>
    /// Throws through GetTable when no TSource table exists under that alias.
    /// </summary>
    public TType[] ExtractValues<TSource, TType>(Expression<Func<TSource, TType>> column, bool distinct = true, string? alias = default)
        => GetTable<TSource>(alias).ExtractValues<TSource, TType>(column, distinct).ToArray();

    #region DataSet Creation

    public DataSet AsDataSet()
    {
        // Create a new dataset.
        var result = new DataSet();
        // Convert all of the DataModel CoreTables to ADO.Net DataTables, and add to the Dataset.
        foreach (var (key, model) in _tables)
        {
            // Column names already present in the loaded data, used to find the entity columns the
            // data lacks.
            var columns = model.Table.Columns.ToDictionary(x => x.ColumnName, x => x);
            IColumns? columnstoadd = null;
            // For a typed table, every entity column missing from the data is passed to
            // ToDataTable. This holds even when a narrower column set was loaded. Alias-only
            // tables keep just their own columns.
            if (model.Type is not null)
            {
                columnstoadd = Columns.None(model.Type);

                var tablecolumns = CoreUtils.GetColumnNames(model.Type, _ => true);
                foreach (var columnname in tablecolumns)
                {
                    if (!columns.ContainsKey(columnname))
                        columnstoadd.Add(columnname);
                }
            }

            var table = model.Table.ToDataTable(key, columnstoadd);
            result.Tables.Add(table);
        }
        
        // Set up relationships between tables.
        foreach (var relation in _relationships)
        {
            // DataTableCollection returns null for an unknown name, so this skips a child that was
            // never present or was removed by an earlier relation.
            var childdatatable = result.Tables[relation.ChildTable];
            var parentdatatable = result.Tables[relation.ParentTable];

            if (childdatatable is null)
                continue;
            
            // A child whose parent is missing is dropped from the set, and so are any later
            // relations that name it.
            if (parentdatatable is null)
            {
                result.Tables.Remove(childdatatable);
                continue;
            }

            // Relationship columns may be dotted paths, while DataTable columns use underscores.
            // For example, Logo.ID is looked up as Logo_ID.
            var parentcolumn = parentdatatable.Columns[relation.ParentColumn.Replace(".", "_")];
            var childcolumn  = childdatatable.Columns[relation.ChildColumn.Replace(".", "_")];

            if (parentcolumn is null || childcolumn is null)
            {
                result.Tables.Remove(childdatatable);
                continue;
            }

            if (relation.IsLookup)
            {
                // These are swapped around to maintain compatibility with Entity Framework!
                result.Relations.Add($"{relation.ChildTable}_{relation.ParentTable}", childcolumn, parentcolumn,
                    false);
            }
            else
            {
                // Passing false creates no constraints, so orphaned child rows and repeated parent
                // values are allowed.
                result.Relations.Add($"{relation.ParentTable}_{relation.ChildTable}", parentcolumn, childcolumn,
                    false);
            }
        }

        return result;
    }

    #endregion

    #region Data Population Routines

    /// <summary>
    /// Raised around each LoadModel call. Cancelling skips only the matching BeforeLoad or
    /// AfterLoad hook, not the query itself.
    /// </summary>
    public event OnBeforeLoad? OnBeforeLoad;
    public event OnAfterLoad? OnAfterLoad;

    protected virtual void BeforeLoad(IEnumerable<string> requiredtables) { }

    /// <summary>
    /// Runs first in LoadModel and receives the mutable list of required names, so an override can
    /// add or remove tables before any queries are built.
    /// </summary>
    protected virtual void CheckRequiredTables(List<string> requiredtables) { }

    protected virtual void AfterLoad(IEnumerable<string> requiredTables) { }

    /// <summary>
    /// Clears the rows even when the table is not required, so a skipped table ends up empty rather
    /// than holding stale rows. Throws if no TType table exists under alias.
    /// </summary>
    protected void Load<TType>(IEnumerable<TType> items, IEnumerable<string>? requiredtables, string? alias = default)
    {
        CheckTable<TType>(alias);
        var name = TableName<TType>(alias);
        var table = _tables[name].Table;
        table.Rows.Clear();
        if (IsRequired<TType>(requiredtables))
        {
            foreach (var item in items)
            {
                table.LoadRow(item);
            }
        }
    }

    protected void Load(Type type, CoreTable data, IEnumerable<string>? requiredtables, string? alias = default)
    {
        CheckTable(type, alias);
        var name = TableName(type, alias);
        var table = _tables[name].Table;
        // When data is the model's own table instance, clearing first would erase the source, so
        // nothing is done.
        if (table != data)
        {
            table.Rows.Clear();
            if (IsRequired(type, requiredtables, alias))
            {
                data.CopyTo(table);
            }
        }
    }

    protected void Load<TType>(CoreTable data, IEnumerable<string>? requiredtables, string? alias = default)
        => Load(typeof(TType), data, requiredtables, alias);

    #endregion

    #region DataModel Queries

    private void CheckTable<TType>(string? alias = default) => CheckTable(typeof(TType), alias);

    protected string TableName<TType>(string? alias = default) => TableName(typeof(TType), alias);

    /// <summary>
    /// Builds the child filter "child column is in the parent column of the parent rows that match
    /// the parent's filter". The parent filter comes from GetTableFilter, which adds the parent's
    /// own parent link the same way, so a chain of links becomes nested subqueries. Dotted property
    /// names are used here, not underscore column names.
    /// </summary>
    private Filter<TChild> GetSubquery<TParent, TChild>(IDataModelRelationship relation, Dictionary<string, IQueryDef>? requiredQueries)
        where TParent : Entity, IRemotable, IPersistent, new()
        where TChild : Entity, IRemotable, IPersistent, new()
    {
        var subquery = new SubQuery<TParent>(GetTableFilter<TParent>(relation.ParentTable, requiredQueries), new Column<TParent>(relation.ParentColumnAsPropertyName()));
        
        var newFilter = new Filter<TChild>(relation.ChildColumnAsPropertyName())
        {
            Operator = Operator.InQuery,
            Value = subquery
        };
        return newFilter;
    }

    private Filter<TType>? GetTableFilter<TType>(string tableName, Dictionary<string, IQueryDef>? requiredQueries)
        where TType: Entity, IRemotable, IPersistent, new()
    {
        // The cast yields null when the stored filter is for another entity type, and that then
        // counts as no filter.
        Filter<TType>? filter = _tables[tableName].Filter as Filter<TType>;
        IQueryDef? queryDef = null;
        requiredQueries?.TryGetValue(tableName, out queryDef);
        Filter<TType>? userFilter = queryDef?.Filter as Filter<TType>;

        // A caller's filter is ANDed onto a copy of the table's stored filter, so the stored
        // filter stays as it was for the next load.
        if (userFilter is not null)
        {
            if (filter is not null)
                filter = filter.Cast<TType>().And(userFilter);
            else
                filter = userFilter;
        }

        
        // Only the first link naming this table as child is applied. A link to a parent registered
        // without a Type is ignored, because no typed subquery can be built for it.
        var relation = _relationships.Where(x => x.ChildTable == tableName).FirstOrDefault();
        if(relation is not null && _tables[relation.ParentTable].Type is not null)
        {
            // The parent entity type is known only at run time, so the generic GetSubquery is
            // closed over it by reflection.
            var newFilter = typeof(DataModel)
                .GetMethod(nameof(GetSubquery),System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
                .MakeGenericMethod(_tables[relation.ParentTable].Type!, typeof(TType))
                .Invoke(this, new object?[] { relation, requiredQueries })
                as Filter<TType>;
            if (filter is not null)
                filter = filter.Cast<TType>().And(newFilter);
            else
                filter = newFilter;
        }
        
        return filter;
    }
    
    private IQueryDef LoadModelTable<TType>(string tableName, Dictionary<string, IQueryDef>? requiredQueries)
        where TType: Entity, IRemotable, IPersistent, new()
    {
        Filter<TType>? filter = GetTableFilter<TType>(tableName, requiredQueries);
        var columns = _tables[tableName].Columns as Columns<TType>;
        // With no stored sort, LookupFactory supplies the entity's default sort.
        var sortOrder = _tables[tableName].Sort as SortOrder<TType> ?? LookupFactory.DefineSort<TType>();

        IQueryDef? queryDef = null;
        requiredQueries?.TryGetValue(tableName, out queryDef);

        // With no caller query for this table, the stored columns and the stored or default sort
        // are used.
        if (queryDef is null)
            return new QueryDef<TType>(filter, columns, sortOrder);

        // A caller query replaces the columns only when it sets them. Its sort replaces the stored
        // one even when null. The filter is always the merged one from GetTableFilter.
        if (queryDef.Columns is not null)
            columns = queryDef.Columns as Columns<TType>;
        
        return new QueryDef<TType>(filter, columns, queryDef.SortOrder as SortOrder<TType>);
    }

    /// <summary>
    /// A null requiredTables loads every table whose ShouldLoad is true; otherwise only the names
    /// left in the list after CheckRequiredTables are loaded. A caller query for a parent table
    /// still narrows its children's subqueries, even when the parent itself is not loaded.
    /// </summary>
    public virtual void LoadModel(IEnumerable<string>? requiredTables, Dictionary<string, IQueryDef>? requiredQueries = null)
    {
        var tables = requiredTables?.ToList() ?? [];
        CheckRequiredTables(tables);

        var eventargs = new CancelEventArgs();
        OnBeforeLoad?.Invoke(eventargs);
        if (!eventargs.Cancel)
            BeforeLoad(tables);

        Dictionary<string, IQueryDef> queries = new();
        
        // Finds the generic LoadModelTable so it can be closed over each table's run-time Type.
        var method = typeof(DataModel).GetMethods(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Where(x => x.Name == nameof(LoadModelTable) && x.IsGenericMethod).FirstOrDefault()!;
        
        foreach (var (key, model) in _tables)
        {
            // ShouldLoad is false for alias-only tables and for tables filled by SetTableData, and
            // it is true only when Type is set, so model.Type is non-null past this check.
            if (!model.ShouldLoad)
                continue;
            if (requiredTables is null || tables.Contains(key))
                queries[key] = (method.MakeGenericMethod(model.Type!).Invoke(this, new object?[] { key, requiredQueries }) as IQueryDef)!;
        }
        
        // All queries go out in one call. Each returned table replaces the model's CoreTable
        // object rather than being copied into it, so references taken earlier through GetTable
        // still hold the old data.
        var result = Client.QueryMultiple(queries);
        foreach (var (key, value) in result)
        {
            if (_tables.TryGetValue(key, out var model))
                model.Table = value;
            else
                Logger.Send(LogType.Error, "", $"QueryMultiple returned table with key {key}, which is not in the data model!");
        }

        eventargs = new CancelEventArgs();
        OnAfterLoad?.Invoke(eventargs);
        if (!eventargs.Cancel)
            AfterLoad(tables);
    }

    /// <summary>
    /// Duplicate TableName values among the query definitions make ToDictionary throw
    /// ArgumentException.
    /// </summary>
    public void LoadModel(IEnumerable<string>? requiredTables, params IDataModelQueryDef[] requiredQueries)
        => LoadModel(requiredTables, requiredQueries.ToDictionary(x => x.TableName, x => (IQueryDef)x));

    /// <summary>
    /// Loads only the tables flagged as default.
    /// </summary>
    public void LoadModel() => LoadModel(DefaultTableNames, (Dictionary<string, IQueryDef>?)null);

    public bool IsChildTable(string tableName) => _relationships.Any(x => x.ChildTable == tableName);

    #endregion

    #region Table and Relationship Methods

    /// <summary>
    /// A non-whitespace alias wins; otherwise the last dot-separated part of the entity name is
    /// used, so a name A.B.Customer gives Customer. A null type with no alias throws.
    /// </summary>
    public static string TableName(Type type, string? alias = default)
        => string.IsNullOrWhiteSpace(alias) ? CoreUtils.EntityName(type ?? throw new Exception("No type or alias given!")).Split('.').Last() : alias!;


    private void CheckTable(Type type, string? alias = default)
    {
        string name = TableName(type, alias);
        if (!_tables.ContainsKey(name))
            throw new Exception($"No Table for {name}");
    }

    /// <summary>
    /// Tables added this way start with ShouldLoad false, so LoadModel never queries them unless
    /// loading is switched on. A duplicate name throws, unlike AddTable&lt;TType&gt;.
    /// </summary>
    public void AddTable(Type type, CoreTable table, bool isdefault = false, string? alias = default)
    {
        var name = TableName(type, alias);
        if (!_tables.ContainsKey(name))
        {
            _tables[name] = new(type, table, isdefault, null, null, null, false);
        }
        else
        {
            throw new Exception($"[{name}] already exists in this data model!");
        }
    }

    /// <summary>
    /// Replaces the data and switches loading off, so the next LoadModel keeps this data instead of
    /// querying for it.
    /// </summary>
    public void SetTableData(Type type, CoreTable tableData, string? alias = default)
    {
        var name = TableName(type, alias);
        if (_tables.TryGetValue(name, out var model))
        {
            model.Table = tableData;
            model.ShouldLoad = false;
        }
        else
        {
            throw new Exception($"[{name}] does not exist in this data model!");
        }
    }

    /// <summary>
    /// For a child registered by alias only; the null child type works because TableName uses the
    /// alias.
    /// </summary>
    public void LinkTable(Type parenttype, string parentcolumn, string childalias, string childcolumn, string? parentalias = default, bool isLookup = false)
        => LinkTable(parenttype, parentcolumn, null, childcolumn, parentalias, childalias, isLookup);

    public void LinkTable(Type parenttype, string parentcolumn, Type? childtype, string childcolumn, string? parentalias = default, string? childalias = default, bool isLookup = false)
    {
        CheckTable(parenttype, parentalias);
        CheckTable(childtype!, childalias);
        var relationship = new DataModelRelationship(TableName(parenttype, parentalias), parentcolumn, TableName(childtype!, childalias), childcolumn, isLookup);
        // Only the first link for a parent/child pair is kept. Later calls for the same pair are
        // ignored, even with other columns or another lookup flag.
        if (!_relationships.Any(x => x.ParentTable.Equals(relationship.ParentTable) && x.ChildTable.Equals(relationship.ChildTable)))
        {
            _relationships.Add(relationship);
        }
    }
    
    public bool HasTable(Type type, string? alias = default)
    {
        string name = TableName(type, alias);
        return _tables.ContainsKey(name);
    }

    public bool HasTable<T>(string? alias = default)
    {
        return HasTable(typeof(T), alias);
    }

    /// <summary>
    /// Registers an alias-only table with no Type. LoadModel never loads it, and AsDataSet adds no
    /// entity columns to it.
    /// </summary>
    public void AddTable(string alias, CoreTable table, bool isdefault = false) => AddTable(null!, table, isdefault, alias);

    /// <summary>
    /// A second call for an existing name does nothing. Without explicit columns, the CoreTable
    /// gets every column of TType.
    /// </summary>
    public void AddTable<TType>(Filter<TType>? filter, Columns<TType>? columns, SortOrder<TType>? sort, bool isdefault = false, string? alias = default, bool shouldLoad = true)
    {
        var name = TableName<TType>(alias);
        if (!_tables.ContainsKey(name))
        {
            var coreTable = new CoreTable();
            if (columns is not null)
                coreTable.LoadColumns(columns);
            else
                coreTable.LoadColumns(typeof(TType));
            _tables[name] = new(typeof(TType), coreTable, isdefault, filter, columns, sort, shouldLoad);
        }
    }

    /// <summary>
    /// Column selector for AddChildTable that drops obsolete properties and every property under
    /// the child's link back to the parent. For a child column Customer.ID, all Customer columns
    /// are excluded and only Customer.ID is added back afterwards.
    /// </summary>
    private sealed class DataModelHelper<TParent, TChild>
    {
        public string parentLinkName = "";

        internal bool Include(IProperty x)
            => x.GetOuterParent(p => p.IsEntityLink)?.Name != parentLinkName && !x.IsObsolete;
    }
    
    
    /// <summary>
    /// The parent table must already exist. Without explicit columns, the child's column list is
    /// built by DataModelHelper, so the back-link to the parent contributes only its ID.
    /// </summary>
    public void AddChildTable<TParent, TChild>(
        Expression<Func<TParent, object>> parentcolumn, Expression<Func<TChild, object>> childcolumn,
        Filter<TChild>? filter = default, Columns<TChild>? columns = default, SortOrder<TChild>? sort = default,
        bool isdefault = false,
        string? parentalias = default, string? childalias = default)
    {
        CheckTable<TParent>(parentalias);

        if (columns == null)
        {
            var dataModelHelper = new DataModelHelper<TParent, TChild>()
            {
                parentLinkName = CoreUtils.GetFullPropertyName<TChild, object>(childcolumn, ".").Split('.').First()
            };
            
            var newcolumns = Columns.None<TChild>();
            var fields = CoreUtils.GetColumnNames(typeof(TChild), dataModelHelper.Include);
            foreach(var field in fields)
                newcolumns.Add(field);
            newcolumns.Add(dataModelHelper.parentLinkName + ".ID");
            columns = newcolumns;
        }

        AddTable<TChild>(filter, columns, sort, isdefault, childalias);
        LinkTable(parentcolumn, childcolumn, parentalias, childalias);
    }

    /// <summary>
    /// Links with isLookup set, which AsDataSet and AsDataRelation reverse so the lookup table
    /// becomes the relation's parent. For loading, the lookup table is still the child and is
    /// filtered to the values found in the source table.
    /// </summary>
    public void AddLookupTable<TSource, TLookup>(
        Expression<Func<TSource, object>> sourcecolumn, Expression<Func<TLookup, object>> lookupcolumn,
        Filter<TLookup>? filter = default, Columns<TLookup>? columns = default, SortOrder<TLookup>? sort = default,
        bool isdefault = false,
        string? sourcealias = default, string? lookupalias = default)
    {
        CheckTable<TSource>(sourcealias);
        AddTable<TLookup>(filter, columns, sort, isdefault, lookupalias);
        LinkTable<TSource, TLookup>(sourcecolumn, lookupcolumn, sourcealias, lookupalias, true);
    }

    public CoreTable GetTable<TType>(string? alias = default)
    {
        CheckTable<TType>(alias);
        var name = TableName<TType>(alias);
        return _tables[name].Table;
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown name; the generic overload checks first and
    /// throws with a message instead.
    /// </summary>
    public DataModelTable GetDataModelTable(string name)
    {
        return _tables[name];
    }

    public DataModelTable GetDataModelTable<TType>(string? alias = default)
    {
        CheckTable<TType>(alias);
        var name = TableName<TType>(alias);
        return _tables[name];
    }

    /// <summary>
    /// A null list means every table is required.
    /// </summary>
    protected bool IsRequired<TType>(IEnumerable<string>? requiredtables, string? alias = default)
    {
        string name = TableName<TType>(alias);
        return requiredtables is null || requiredtables.Contains(name);
    }

    protected bool IsRequired(Type type, IEnumerable<string>? requiredtables, string? alias = default)
    {
        string name = TableName(type, alias);
        return requiredtables is null || requiredtables.Contains(name);
    }

    public void LinkTable<TParent, TChild>(Expression<Func<TParent, object>> parent,
        Expression<Func<TChild, object>> child, string? parentalias = default, string? childalias = default,
        bool isLookup = false)
    {
        CheckTable<TParent>(parentalias);
        CheckTable<TChild>(childalias);
        var relationship = new DataModelRelationship<TParent, TChild>(parentalias, parent, childalias, child, isLookup);
        if (!_relationships.Any(x => x.ParentTable.Equals(relationship.ParentTable) && x.ChildTable.Equals(relationship.ChildTable)))
        {
            _relationships.Add(relationship);
        }
    }

    /// <summary>
    /// Returns null when no filter is set or when the stored filter is for another entity type; the
    /// column and sort getters below behave the same way.
    /// </summary>
    public Filter<TType>? GetFilter<TType>(string? alias = default)
    {
        return GetDataModelTable<TType>(alias).Filter as Filter<TType>;
    }

    public Columns<TType>? GetColumns<TType>(string? alias = default)
    {
        return GetDataModelTable<TType>(alias).Columns as Columns<TType>;
    }

    public IColumns? GetColumns(string alias)
        => GetDataModelTable(alias).Columns;

    public SortOrder<TType>? GetSortOrder<TType>(string? alias = default)
    {
        return GetDataModelTable<TType>(alias).Sort as SortOrder<TType>;
    }

    public ISortOrder? GetSortOrder(string alias)
        => GetDataModelTable(alias).Sort;

    [Obsolete("Use SetColumns instead")]
    public void SetTableColumns<TType>(Columns<TType>? columns, string? alias = default)
    {
        SetColumns(columns, alias);
    }

    /// <summary>
    /// These settings take effect on the next LoadModel call.
    /// </summary>
    public void SetFilter<TType>(Filter<TType>? filter, string? alias = default)
    {
        GetDataModelTable<TType>(alias).Filter = filter;
    }

    public void SetColumns<TType>(Columns<TType>? columns, string? alias = default)
    {
        GetDataModelTable<TType>(alias).Columns = columns;
    }

    public void SetSortOrder<TType>(SortOrder<TType>? sort, string? alias = default)
    {
        GetDataModelTable<TType>(alias).Sort = sort;
    }

    public void SetIsDefault<TType>(bool isDefault, string? alias = default)
    {
        GetDataModelTable<TType>(alias).IsDefault = isDefault;
    }

    /// <summary>
    /// Setting true has no effect on a table without a Type.
    /// </summary>
    public void SetShouldLoad<TType>(bool shouldLoad, string? alias = default)
    {
        GetDataModelTable<TType>(alias).ShouldLoad = shouldLoad;
    }

    /// <summary>
    /// Links naming the table stay in place. AsDataSet skips a link whose child is gone and drops
    /// the child table when the parent is gone.
    /// </summary>
    private bool RemoveTable(Type type, string? alias = default)
    {
        var name = TableName(type, alias);
        return _tables.Remove(name);
    }

    public bool RemoveTable<TType>(string? alias = default)
    {
        return RemoveTable(typeof(TType), alias);
    }

    #endregion
}

/// <summary>
/// Model centred on one entity type T, whose table is the default main table, with that entity's
/// audit trail as a child linked from ID to EntityID. The Filter, Columns and Sort properties are
/// read only here. Assigning them later does not change the stored table settings, which SetFilter
/// and the other setters do.
/// </summary>
public abstract class DataModel<T> : DataModel, IDataModel<T> where T : Entity, IRemotable, IPersistent, new()
{
    public DataModel(Filter<T> filter, Columns<T>? columns = default, SortOrder<T>? sort = default)
    {
        Filter = filter;
        Columns = columns;
        Sort = sort;
        AddTable<T>(filter: Filter, columns: Columns, sort: Sort, isdefault: true);
        AddChildTable<T, AuditTrail>(x => x.ID, x => x.EntityID);
    }

    public Filter<T> Filter { get; set; }
    public Columns<T>? Columns { get; set; }
    public SortOrder<T>? Sort { get; set; }
}
