/*
 * Adapts the client layer to IQueryProvider<TEntity> by forwarding each query, save and delete,
 * including the callback variants, to Client with the same arguments. The interface-typed Query
 * creates a new Client<TEntity> on every call and uses its instance method, while the other
 * members call through Client directly. The provider keeps no client instance of its own.
 */
using System;
using System.Collections.Generic;
using ObmeLor.Core;

namespace ObmeLor.Clients;

/// <summary>
/// TEntity must also implement IRemotable, a constraint that BaseClient does not impose.
/// </summary>
public class ClientQueryProvider<TEntity> : IQueryProvider<TEntity> where TEntity : Entity, IRemotable, new()
{
    public bool ExcludeCustomProperties { get; set; }

    public CoreTable Query(
        IFilter? filter = null, 
        IColumns? columns = null,
        ISortOrder? sort = null,
        CoreRange? range = null)
    {
        // A fresh client is created per call, so nothing is cached between interface-typed
        // queries.
        return new Client<TEntity>().Query(filter, columns, sort, range);
    }

    public CoreTable Query(
        Filter<TEntity>? filter = null, 
        Columns<TEntity>? columns = null,
        SortOrder<TEntity>? sort = null,
        CoreRange? range = null)
    {
        return Client.Query(filter, columns, sort, range);
    }

    /// <summary>
    /// The callback is handed on unchanged, so its threading follows whatever Client.Query does
    /// with it.
    /// </summary>
    public void Query(Filter<TEntity>? filter, Columns<TEntity>? columns, SortOrder<TEntity>? sort, CoreRange? range,
        Action<CoreTable, Exception?> action)
    {
        Client.Query(filter, columns, sort, range, action);
    }

    public void Save(TEntity entity, string auditNote)
    {
        Client.Save(entity, auditNote);
    }

    public void Save(IEnumerable<TEntity> entities, string auditNote)
    {
        Client.Save(entities, auditNote);
    }

    public void Save(TEntity entity, string auditnote, Action<TEntity, Exception?> callback)
    {
        Client.Save(entity, auditnote, callback);
    }

    public void Save(IEnumerable<TEntity?> entities, string auditnote, Action<IEnumerable<TEntity?>, Exception?> callback)
    {
        Client.Save(entities, auditnote, callback);
    }

    public void Delete(TEntity entity, string auditNote)
    {
        Client.Delete(entity, auditNote);
    }
    
    public void Delete(IEnumerable<TEntity> entities, string auditNote)
    {
        Client.Delete(entities, auditNote);
    }

    public void Delete(TEntity entity, string auditnote, Action<TEntity, Exception?> callback)
    {
        Client.Delete(entity, auditnote, callback);
    }

    public void Delete(IEnumerable<TEntity?> entities, string auditnote, Action<IList<TEntity?>, Exception?> callback)
    {
        Client.Delete(entities, auditnote, callback);
    }
}
