/*
 * Wraps a DataModel together with the HTTP request being served and the signed-in user, which is
 * null when nobody is signed in. Every IDataModel member forwards its arguments unchanged to the
 * wrapped model, so table setup, linking, loading and filter changes all act on that model. The
 * wrapper adds request-specific state of its own: a Cookies dictionary, the response builder
 * created by Respond, and access checks based on User. User cannot change after construction, so
 * IsLoggedIn and UserCanAccess give the same answer for the life of the object.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;

using GenHTTP.Api.Protocol;

using ObmeLor.Clients;
using ObmeLor.Core;

namespace PRSServer;

public class WebModel : IDataModel
{
    public WebModel(DataModel model, IRequest request, User? user)
    {
        _dataModel = model;
        Request = request;
        User = user;
    }
    public Dictionary<string, string> Cookies { get; } = new();
    
    public User? User { get; }
    
    private DataModel _dataModel { get; }

    public IRequest Request { get; init; }

    /// <summary>
    /// Null until Respond is called. Each call to Respond replaces it with a fresh builder from
    /// Request, so callers should keep using the builder Respond returned.
    /// </summary>
    public IResponseBuilder Response { get; private set; }
    
    public IEnumerable<DataTable> DefaultTables => _dataModel.DefaultTables;

    public IEnumerable<KeyValuePair<string, DataModel.DataModelTable>> ModelTables => _dataModel.ModelTables;

    public string Name => _dataModel.Name;

    /// <summary>
    /// Each table of the model under its entity type; the first table of a type wins, and tables
    /// with no type are left out.
    /// </summary>
    public Dictionary<Type, CoreTable> AsDictionary => ModelTables.Where(x => x.Value.Type is not null)
        .DistinctBy(x => x.Value.Type).ToDictionary(x => x.Value.Type, x => x.Value.Table);

    public bool IsChildTable(string tableName) => _dataModel.IsChildTable(tableName);

    public IResponseBuilder Respond()
    {
        Response = Request.Respond();
        return Response;
    }

    /// <summary>
    /// Returns false when there is no user. Otherwise it checks descriptor T against both the
    /// user's ID and the ID of the user's security group, so SecurityGroup must be set on the user.
    /// </summary>
    public bool UserCanAccess<T>() where T : ISecurityDescriptor, new()
    {
        return User is not null && Security.IsAllowed<T>(User.ID, User.SecurityGroup.ID);
    }

    /// <summary>
    /// True exactly when the constructor received a non-null user.
    /// </summary>
    public bool IsLoggedIn()
    {
        return User is not null;
    }

    /// <summary>
    /// The three AddTable overloads register a table by entity type with ready data, by query
    /// definition (filter, columns, sort and shouldLoad), or by alias alone. Arguments are passed
    /// on unchanged.
    /// </summary>
    public void AddTable(Type type, CoreTable table, bool isdefault = false, string? alias = null)
    {
        _dataModel.AddTable(type, table, isdefault, alias);
    }

    public void AddTable<TType>(Filter<TType>? filter, Columns<TType>? columns, SortOrder<TType>? sort, bool isdefault = false,
        string? alias = null, bool shouldLoad = true)
    {
        _dataModel.AddTable(filter, columns, sort, isdefault, alias, shouldLoad);
    }

    public void AddTable(string alias, CoreTable table, bool isdefault = false)
    {
        _dataModel.AddTable(alias, table, isdefault);
    }

    /// <summary>
    /// The LinkTable overloads identify the child either by type and column name, by expressions on
    /// both types, or by alias (the overload below). isLookup is passed through in every case.
    /// </summary>
    public void LinkTable(Type parenttype, string parentcolumn, Type childtype, string childcolumn, string? parentalias = null,
        string? childalias = null, bool isLookup = false)
    {
        _dataModel.LinkTable(parenttype, parentcolumn, childtype, childcolumn, parentalias, childalias, isLookup);
    }

    public void LinkTable<TParent, TChild>(Expression<Func<TParent, object>> parent, Expression<Func<TChild, object>> child,
        string? parentalias = null, string? childalias = null, bool isLookup = false)
    {
        _dataModel.LinkTable(parent, child, parentalias, childalias, isLookup);
    }

    public void LinkTable(Type parenttype, string parentcolumn, string childalias, string childcolumn, string? parentalias = null,
        bool isLookup = false)
    {
        _dataModel.LinkTable(parenttype, parentcolumn, childalias, childcolumn, parentalias, isLookup);
    }

    /// <summary>
    /// AddChildTable and AddLookupTable take the linking columns as expressions plus an optional
    /// query for the added table. All optional pieces default to null and are forwarded as is.
    /// </summary>
    public void AddChildTable<TParent, TChild>(Expression<Func<TParent, object>> parentcolumn,
        Expression<Func<TChild, object>> childcolumn, Filter<TChild>? filter = null, Columns<TChild>? columns = null,
        SortOrder<TChild>? sort = null, bool isdefault = false, string? parentalias = null, string? childalias = null)
    {
        _dataModel.AddChildTable(parentcolumn, childcolumn, filter, columns, sort, isdefault, parentalias, childalias);
    }

    public void AddLookupTable<TSource, TLookup>(Expression<Func<TSource, object>> sourcecolumn,
        Expression<Func<TLookup, object>> lookupcolumn, Filter<TLookup>? filter = null, Columns<TLookup>? columns = null,
        SortOrder<TLookup>? sort = null, bool isdefault = false, string? sourcealias = null, string? lookupalias = null)
    {
        _dataModel.AddLookupTable(sourcecolumn, lookupcolumn, filter, columns, sort, isdefault, sourcealias, lookupalias);
    }

    public CoreTable GetTable<TType>(string? alias = null)
    {
        return _dataModel.GetTable<TType>(alias);
    }

    public void SetTableData(Type type, CoreTable tableData, string? alias = null)
    {
        _dataModel.SetTableData(type, tableData, alias);
    }

    public bool HasTable(Type type, string? alias = null)
    {
        return _dataModel.HasTable(type, alias);
    }

    public bool HasTable<TType>(string? alias = null)
    {
        return _dataModel.HasTable<TType>(alias);
    }

    /// <summary>
    /// Three forms of loading. requiredTables and requiredQueries may be null, and the
    /// parameterless form leaves the choice of tables entirely to the wrapped model.
    /// </summary>
    public void LoadModel(IEnumerable<string>? requiredTables, Dictionary<string, IQueryDef>? requiredQueries = null)
    {
        _dataModel.LoadModel(requiredTables, requiredQueries);
    }

    public void LoadModel(IEnumerable<string>? requiredTables, params IDataModelQueryDef[] requiredQueries)
    {
        _dataModel.LoadModel(requiredTables, requiredQueries);
    }

    public void LoadModel()
    {
        _dataModel.LoadModel();
    }

    /// <summary>
    /// distinct defaults to true, so repeated values are collapsed unless the caller passes false.
    /// </summary>
    public TType[] ExtractValues<TSource, TType>(Expression<Func<TSource, TType>> column, bool distinct = true, string? alias = null)
    {
        return _dataModel.ExtractValues(column, distinct, alias);
    }

    /// <summary>
    /// Returns the wrapped model's own result for whether a table was removed.
    /// </summary>
    public bool RemoveTable<TType>(string? alias = null)
    {
        return _dataModel.RemoveTable<TType>(alias);
    }

    /// <summary>
    /// The getters return null whenever the wrapped model does. The setters accept null and forward
    /// it.
    /// </summary>
    public Filter<TType>? GetFilter<TType>(string? alias = null)
    {
        return _dataModel.GetFilter<TType>(alias);
    }

    public Columns<TType>? GetColumns<TType>(string? alias = null)
    {
        return _dataModel.GetColumns<TType>(alias);
    }

    public SortOrder<TType>? GetSortOrder<TType>(string? alias = null)
    {
        return _dataModel.GetSortOrder<TType>(alias);
    }

    public void SetFilter<TType>(Filter<TType>? filter, string? alias = null)
    {
        _dataModel.SetFilter(filter, alias);
    }

    public void SetColumns<TType>(Columns<TType>? columns, string? alias = null)
    {
        _dataModel.SetColumns(columns, alias);
    }

    /// <summary>
    /// The columns parameter carries a sort order and is forwarded as the sort for TType.
    /// </summary>
    public void SetSortOrder<TType>(SortOrder<TType>? columns, string? alias = null)
    {
        _dataModel.SetSortOrder(columns, alias);
    }

    public void SetIsDefault<TType>(bool isDefault, string? alias = null)
    {
        _dataModel.SetIsDefault<TType>(isDefault, alias);
    }

    public void SetShouldLoad<TType>(bool shouldLoad, string? alias = null)
    {
        _dataModel.SetShouldLoad<TType>(shouldLoad, alias);
    }

}
