/*
 * Defines a model that holds named tables of entities and the links between them. Tables are added
 * by alias, by runtime type, or by a typed filter, columns and sort. LinkTable, AddChildTable and
 * AddLookupTable join them by parent and child columns. Each table's filter, columns, sort,
 * default flag and load flag are read and written by type and optional alias. LoadModel runs with
 * required tables and queries, or with no arguments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using ObmeLor.Clients;

namespace ObmeLor.Core;

/// <summary>
/// IDataModel defines the behaviour of the object managing a collection of objects and the links
/// between them 
/// </summary>
public interface IDataModel
{

    IEnumerable<DataTable> DefaultTables { get; }
    /// <summary>
    /// Pairs each table key string with its DataModelTable.
    /// </summary>
    IEnumerable<KeyValuePair<string, DataModel.DataModelTable>> ModelTables { get; }
    
    void AddTable(string alias, CoreTable table, bool isdefault = false);
    /// <summary>
    /// In this overload alias defaults to null and isdefault defaults to false.
    /// </summary>
    void AddTable(Type type, CoreTable table, bool isdefault = false, string alias = null);
    
    /// <summary>
    /// shouldLoad defaults to true, while isdefault defaults to false.
    /// </summary>
    void AddTable<TType>(
        Filter<TType> filter, Columns<TType> columns, SortOrder<TType> sort,
        bool isdefault = false, string alias = null, bool shouldLoad = true);

    /// <summary>
    /// The three LinkTable overloads take types and column names, a parent type and a child alias,
    /// or typed expressions; isLookup defaults to false in each.
    /// </summary>
    void LinkTable(Type parenttype, string parentcolumn, Type childtype, string childcolumn,
        string parentalias = null, string childalias = null, bool isLookup = false);

    void LinkTable(Type parenttype, string parentcolumn, string childalias, string childcolumn,
        string parentalias = null, bool isLookup = false);

    void LinkTable<TParent, TChild>(Expression<Func<TParent, object>> parent, Expression<Func<TChild, object>> child,
        string parentalias = null, string childalias = null, bool isLookup = false);

    /// <summary>
    /// Adds a TChild table and its link from parentcolumn to childcolumn in one call; filter,
    /// columns and sort may be left null.
    /// </summary>
    void AddChildTable<TParent, TChild>(Expression<Func<TParent, object>> parentcolumn,
        Expression<Func<TChild, object>> childcolumn,
        Filter<TChild> filter = null, Columns<TChild> columns = null, SortOrder<TChild> sort = null,
        bool isdefault = false,
        string parentalias = null, string childalias = null);

    /// <summary>
    /// Mirrors AddChildTable for a TLookup table reached from sourcecolumn.
    /// </summary>
    void AddLookupTable<TSource, TLookup>(Expression<Func<TSource, object>> sourcecolumn,
        Expression<Func<TLookup, object>> lookupcolumn,
        Filter<TLookup> filter = null, Columns<TLookup> columns = null, SortOrder<TLookup> sort = null,
        bool isdefault = false,
        string sourcealias = null, string lookupalias = null);

    /// <summary>
    /// RemoveTable returns a bool, and alias selects which TType table is meant when more than one
    /// exists.
    /// </summary>
    bool RemoveTable<TType>(string alias = null);
    Filter<TType> GetFilter<TType>(string alias = null);
    Columns<TType> GetColumns<TType>(string alias = null);
    SortOrder<TType> GetSortOrder<TType>(string alias = null);

    /// <summary>
    /// Each setter pairs with the getter of the same name above, keyed by TType and an optional
    /// alias.
    /// </summary>
    void SetFilter<TType>(Filter<TType> filter, string alias = null);
    void SetColumns<TType>(Columns<TType> columns, string alias = null);
    void SetSortOrder<TType>(SortOrder<TType> sort, string alias = null);
    void SetIsDefault<TType>(bool isDefault, string alias = null);
    void SetShouldLoad<TType>(bool shouldLoad, string alias = null);

    CoreTable GetTable<TType>(string alias = null);
    /// <summary>
    /// SetTableData takes a runtime Type, where GetTable takes a generic TType.
    /// </summary>
    void SetTableData(Type type, CoreTable tableData, string alias = null);
    bool HasTable(Type type, string alias = null);
    bool HasTable<TType>(string alias = null);

    /// <summary>
    /// The three LoadModel overloads take required tables with queries keyed by string, required
    /// tables with query definitions that carry their own TableName, or no arguments.
    /// </summary>
    void LoadModel(IEnumerable<string> requiredTables, Dictionary<string, IQueryDef> requiredQueries = null);
    void LoadModel(IEnumerable<string> requiredTables, params IDataModelQueryDef[] requiredQueries);
    void LoadModel();

    /// <summary>
    /// distinct defaults to true and alias defaults to null.
    /// </summary>
    TType[] ExtractValues<TSource, TType>(Expression<Func<TSource, TType>> column, bool distinct = true,
        string alias = null);
}

/// <summary>
/// A data model whose main table holds entities of type T.
/// </summary>
public interface IDataModel<T> : IDataModel
{
}

/// <summary>
/// A query definition that also names its table, so it can be passed to LoadModel without a
/// separate key.
/// </summary>
public interface IDataModelQueryDef : IQueryDef
{
    string TableName { get; }
}

/// <summary>
/// Describes one parent-child column link; IsLookup flags a lookup link, and AsDataRelation turns
/// the link into a System.Data DataRelation.
/// </summary>
public interface IDataModelRelationship
{
    string ChildColumn { get; }
    string ChildTable { get; }
    string ParentColumn { get; }
    string ParentTable { get; }
    bool IsLookup { get; }

    DataRelation AsDataRelation();

    string ParentColumnAsPropertyName();

    string ChildColumnAsPropertyName();
}
